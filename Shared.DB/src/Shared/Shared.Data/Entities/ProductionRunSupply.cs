/*
 * One supply into a production run: production system, pavillion location, supplier, lot, status,
 * zones and infeed kind.
 */
using Shared.Data.Enums;

namespace Shared.Data.Entities;

public class ProductionRunSupply : BaseDbEntity
{
    /// <summary>
    /// ProductionRunId is a bare id with no object property back to the run.
    /// </summary>
    public Guid? ProductionRunId { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public Guid? PavillionId { get; set; }
    public Location? Pavillion { get; set; }
    public Guid? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public Guid? LotId { get; set; }
    public Lot? Lot { get; set; }
    public Guid? ProductionRunSupplyStatusId { get; set; }
    public ProductionRunSupplyStatus? ProductionRunSupplyStatus { get; set; }
    /// <summary>
    /// Zones starts as an empty list, not null.
    /// </summary>
    public List<string> Zones { get; set; } = [];
    /// <summary>
    /// InfeedTypeCode is a non-nullable enum, so a new supply defaults to Accumulator.
    /// </summary>
    public InfeedTypeCode InfeedTypeCode { get; set; }
}
