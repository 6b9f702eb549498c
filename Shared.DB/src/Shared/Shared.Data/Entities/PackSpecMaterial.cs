/*
 * A material used at one pack spec level: a product with its own unit and quantity, and an
 * optional separator product with a separate unit.
 */
namespace Shared.Data.Entities;

public class PackSpecMaterial : BaseDbEntity
{
    public Guid? PackSpecLevelId { get; set; }
    public PackSpecLevel? PackSpecLevel { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? SeparatorProductId { get; set; }
    public Product? SeparatorProduct { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public Guid? SeparatorUOMId { get; set; }
    public UOM? SeparatorUOM { get; set; }
    /// <summary>
    /// Quantity is a decimal while QuantityPerLayer is an int, so only Quantity can be fractional.
    /// </summary>
    public decimal Quantity { get; set; }
    public int QuantityPerLayer { get; set; }
}
