/*
 * A batch within a production run, carrying its production system, packing center and series, plus
 * codes and traceability values.
 */
namespace Shared.Data.Entities;

public class ProductionBatch : BaseDbEntity
{
    public Guid? ProductionRunId { get; set; }
    public ProductionRun? ProductionRun { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public Location? PackingCenterLocation { get; set; }
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    /// <summary>
    /// BatchCode and TradeLotCode start empty, whereas LotSequenceNumber, EggProducerCode, LayDate
    /// and BestBeforeDate are nullable and may stay unset.
    /// </summary>
    public string BatchCode { get; set; } = string.Empty;
    public string TradeLotCode { get; set; } = string.Empty;
    public int? LotSequenceNumber { get; set; }
    public string? EggProducerCode { get; set; }
    public DateTime? LayDate { get; set; }
    public DateTime? BestBeforeDate { get; set; }
}
