namespace Shared.Data.Entities;

/// <summary>
/// Links a supplier id to a product type id, with no object properties.
/// </summary>
public class SupplierProductType : BaseDbEntity
{
    public Guid? SupplierId { get; set; }
    public Guid? ProductTypeId { get; set; }
}
