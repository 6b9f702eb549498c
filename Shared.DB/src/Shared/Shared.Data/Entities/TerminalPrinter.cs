/*
 * A named printer entry attached to a terminal id.
 */
namespace Shared.Data.Entities;

public class TerminalPrinter : BaseDbEntity
{
    public Guid? TerminalId { get; set; }
    public string Name { get; set; } = string.Empty;
}
