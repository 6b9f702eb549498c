namespace Shared.Data.Entities;

/// <summary>
/// Records an egg producer code under a supplier id.
/// </summary>
public class SupplierLayingHouse : BaseDbEntity
{
    public Guid? SupplierId { get; set; }
    public string EggProducerCode { get; set; } = string.Empty;
}
