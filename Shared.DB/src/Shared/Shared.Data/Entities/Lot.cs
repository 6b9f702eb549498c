/*
 * A lot tied to a production system, packing center, lot type, product, series and optional trade
 * lot. It also holds its code, producer code, dates and sequence number.
 */
namespace Shared.Data.Entities;

public class Lot : BaseDbEntity
{
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public Location? PackingCenterLocation { get; set; }
    public Guid? LotTypeId { get; set; }
    public LotType? LotType { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? TradeLotId { get; set; }
    public TradeLot? TradeLot { get; set; }
    /// <summary>
    /// Code and EggProducerCode are nullable here, unlike most entity strings, which start empty.
    /// </summary>
    public string? Code { get; set; }
    public string? EggProducerCode { get; set; }
    /// <summary>
    /// LayDate and BestBeforeDate may be null, but ProductionDate is non-nullable and falls back to
    /// default(DateTime) when unset.
    /// </summary>
    public DateTime? LayDate { get; set; }
    public DateTime? BestBeforeDate { get; set; }
    public DateTime ProductionDate { get; set; }
    /// <summary>
    /// SequenceNumber is nullable, so a lot can exist without one.
    /// </summary>
    public int? SequenceNumber { get; set; }
}
