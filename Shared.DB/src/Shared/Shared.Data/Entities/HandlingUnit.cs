/*
 * A handling unit with a type, a series and a pack spec, plus its date, series and location codes,
 * a counter and an identifier string. These are stored as separate fields, and this class does not
 * build HandlingUnitIdentifier from SeriesCode, LocationCode or Counter.
 */
namespace Shared.Data.Entities;

public class HandlingUnit : BaseDbEntity
{
    public Guid? HandlingUnitTypeId { get; set; }
    public HandlingUnitType? HandlingUnitType { get; set; }
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? PackSpecId { get; set; }
    public PackSpec? PackSpec { get; set; }
    public DateTime Date { get; set; }
    public string SeriesCode { get; set; } = string.Empty;
    public string LocationCode { get; set; } = string.Empty;
    /// <summary>
    /// Counter is a plain int that starts at 0; any numbering happens outside this class.
    /// </summary>
    public int Counter { get; set; }
    public string HandlingUnitIdentifier { get; set; } = string.Empty;
}
