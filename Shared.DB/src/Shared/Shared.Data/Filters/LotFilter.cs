/*
 * Lot filter whose criteria, such as product, lot type, code, packing center, production date,
 * sequence number and series, are all nullable, so each can be left unset.
 */
namespace Shared.Data.Filters;

public class LotFilter
{
    public Guid? ProductId { get; set; }
    public Guid? LotTypeId { get; set; }
    public string? Code { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public DateTime? ProductionDate { get; set; }
    public int? SequenceNumber { get; set; }
    public Guid? SeriesId { get; set; }
}
