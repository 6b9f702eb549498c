/*
 * Links a product to one unit of measure it may use.
 */
namespace Shared.Data.Entities;

public class ProductUom : BaseDbEntity
{
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
}
