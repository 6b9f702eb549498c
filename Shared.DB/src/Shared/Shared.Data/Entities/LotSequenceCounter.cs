/*
 * Per series, packing center and production date, holds the next lot number and a version int,
 * both plain int setters.
 */
namespace Shared.Data.Entities;

public class LotSequenceCounter : BaseDbEntity
{
    public Guid? SeriesId { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public DateTime ProductionDate { get; set; }
    public int NextNumber { get; set; }
    public int ConcurrencyVersion { get; set; }
}
