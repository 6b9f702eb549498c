/*
 * Links a terminal template id to one terminal screen.
 */
namespace Shared.Data.Entities;

public class TerminalTemplateScreen : BaseDbEntity
{
    public Guid? TerminalTemplateId { get; set; }
    public Guid? TerminalScreenId { get; set; }
    public TerminalScreen? TerminalScreen { get; set; }
}
