/*
 * A numbering series identified by its Code string.
 */
namespace Shared.Data.Entities;

public class Series : BaseDbEntity
{
    public string Code { get; set; } = string.Empty;
}
