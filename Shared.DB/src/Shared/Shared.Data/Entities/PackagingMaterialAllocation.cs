/*
 * Records packaging material moved for a document: product, lot and unit, from an origin to a
 * destination location and handling unit, with quantities. Unlike DocumentLineAllocation, it hangs
 * off the document directly and has no document line reference. All references are optional, and
 * each origin field has a matching destination field.
 */
namespace Shared.Data.Entities;

public class PackagingMaterialAllocation : BaseDbEntity
{
    public Guid? DocumentId { get; set; }
    public Document? Document { get; set; }
    public Guid? OriginLocationId { get; set; }
    public Location? OriginLocation { get; set; }
    public Guid? DestinationLocationId { get; set; }
    public Location? DestinationLocation { get; set; }
    public Guid? OriginHandlingUnitId { get; set; }
    public HandlingUnit? OriginHandlingUnit { get; set; }
    public Guid? DestinationHandlingUnitId { get; set; }
    public HandlingUnit? DestinationHandlingUnit { get; set; }
    public Guid? LotId { get; set; }
    public Lot? Lot { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    /// <summary>
    /// Quantity, BaseQuantity and UOMFactor are independent setters, and UOMName and
    /// UOMAbbreviation sit next to the UOM reference as separate strings.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal BaseQuantity { get; set; }
    public decimal UOMFactor { get; set; }
    public string UOMName { get; set; } = string.Empty;
    public string UOMAbbreviation { get; set; } = string.Empty;
}
