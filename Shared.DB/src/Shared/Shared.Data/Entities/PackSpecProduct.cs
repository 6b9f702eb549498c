/*
 * Links a product to a pack spec, with two separate unit references: one for the quantity and one
 * for the total quantity.
 */
namespace Shared.Data.Entities;

public class PackSpecProduct : BaseDbEntity
{
    public Guid? PackSpecId { get; set; }
    public PackSpec? PackSpec { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? QuantityUOMId { get; set; }
    public UOM? QuantityUOM { get; set; }
    public Guid? TotalQuantityUOMId { get; set; }
    public UOM? TotalQuantityUOM { get; set; }
}
