/*
 * A packaging of a product, with its GTIN, a decimal quantity and optional component lines.
 */
namespace Shared.Data.Entities;

public class ProductPackaging : BaseDbEntity
{
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public List<ProductPackagingLine>? ProductPackagingLines { get; set; }
    public string GTIN { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
}
