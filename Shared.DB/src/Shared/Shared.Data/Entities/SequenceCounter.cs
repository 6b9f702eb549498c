/*
 * A counter scoped by kind and key, with optional GS1 prefix, extension digit, series, destination
 * and date, holding the next number and a version.
 */
using Shared.Data.Enums;

namespace Shared.Data.Entities;

public class SequenceCounter : BaseDbEntity
{
    public SequenceScopeTypeCode SequenceScopeTypeCode { get; set; }
    public string ScopeKey { get; set; } = string.Empty;
    /// <summary>
    /// ScopeKeyHash has no initializer, so it is null until a caller sets it.
    /// </summary>
    public byte[] ScopeKeyHash { get; set; }
    public string? Gs1CompanyPrefix { get; set; }
    public int? ExtensionDigit { get; set; }
    public Guid? SeriesId { get; set; }
    public Guid? DestinationLocationId { get; set; }
    public DateTime? Date { get; set; }
    /// <summary>
    /// NextNumber is a long, wider than the int used in LotSequenceCounter.
    /// </summary>
    public long NextNumber { get; set; }
    public int ConcurrencyVersion { get; set; }
}
