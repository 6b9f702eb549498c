namespace Shared.Data.Entities;

/// <summary>
/// A terminal configured with a type, a template, an optional egg grader, a series and several
/// locations: its own location, a component location and a finished product location.
/// </summary>
public class Terminal : BaseDbEntity
{
    public Guid? TerminalTypeId { get; set; }
    public TerminalType? TerminalType { get; set; }
    public Guid? TerminalTemplateId { get; set; }
    public TerminalTemplate? TerminalTemplate { get; set; }
    public Guid? EggGraderId { get; set; }
    public EggGrader? EggGrader { get; set; }
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? LocationId { get; set; }
    public Location? Location { get; set; }
    public Guid? ComponentLocationId { get; set; }
    public Location? ComponentLocation { get; set; }
    public Guid? FinishedProductLocationId { get; set; }
    public Location? FinishedProductLocation { get; set; }
    /// <summary>
    /// The four printer references are bare ids with no object properties, so loading them needs a
    /// separate lookup by id.
    /// </summary>
    public Guid? DocumentPrinterTerminalId { get; set; }
    public Guid? PalletLabelPrinterTerminalId { get; set; }
    public Guid? PackagingLabelPrinterTerminalId { get; set; }
    public Guid? ExpPalletLabelPrinterTerminalId { get; set; }
    /// <summary>
    /// Code starts as an empty string.
    /// </summary>
    public string Code { get; set; } = string.Empty;
}
