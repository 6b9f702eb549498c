namespace Shared.Data.Entities;

/// <summary>
/// One component line of a product packaging: a product, its unit of measure and a decimal
/// quantity.
/// </summary>
public class ProductPackagingLine : BaseDbEntity
{
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public decimal Quantity { get; set; }
}
