/*
 * A terminal template holding its screens, null until assigned.
 */
namespace Shared.Data.Entities;

public class TerminalTemplate : BaseDbEntity
{
    public List<TerminalTemplateScreen>? TerminalTemplateScreens { get; set; }
}
