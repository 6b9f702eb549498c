namespace Shared.Data.Entities;

/// <summary>
/// Links a product to a supplier and can hold that supplier's own reference and GTIN, both
/// nullable.
/// </summary>
public class ProductSupplier : BaseDbEntity
{
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public string? SupplierReference { get; set; }
    public string? SupplierGTIN { get; set; }
}
