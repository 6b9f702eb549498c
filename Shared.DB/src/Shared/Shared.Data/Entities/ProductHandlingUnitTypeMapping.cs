namespace Shared.Data.Entities;

/// <summary>
/// States a quantity, in a given unit, of a product that goes into a handling unit type.
/// </summary>
public class ProductHandlingUnitTypeMapping : BaseDbEntity
{
    public Guid? ProductId { get; set; }
    public Guid? HandlingUnitTypeId { get; set; }
    public HandlingUnitType? HandlingUnitType { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public decimal Quantity { get; set; }
}
