/*
 * Terminal type identified by its Code string.
 */
namespace Shared.Data.Entities;

public class TerminalType : BaseDbEntity
{
    public string Code { get; set; } = string.Empty;
}
