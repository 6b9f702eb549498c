/*
 * A production run that moves eggs from an origin to a destination location at a packing center on
 * one egg grader, with a status. It owns the run's batches, product entries and supplies, and each
 * list is null until assigned.
 */
namespace Shared.Data.Entities;

public class ProductionRun : BaseDbEntity
{
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    /// <summary>
    /// Origin, destination and packing center are three independent Location references; this class
    /// does not require them to differ.
    /// </summary>
    public Guid? OriginLocationId { get; set; }
    public Location? OriginLocation { get; set; }
    public Guid? DestinationLocationId { get; set; }
    public Location? DestinationLocation { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public Location? PackingCenterLocation { get; set; }
    public Guid? EggGraderId { get; set; }
    public EggGrader? EggGrader { get; set; }
    public Guid? ProductionRunStatusId { get; set; }
    public ProductionRunStatus? ProductionRunStatus { get; set; }
    public List<ProductionBatch>? ProductionBatches { get; set; }
    public List<ProductionRunProduct>? ProductionRunProducts { get; set; }
    public List<ProductionRunSupply>? ProductionRunSupplies { get; set; }
}
