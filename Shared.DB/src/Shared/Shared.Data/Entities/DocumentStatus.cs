/*
 * A document status, identified only by its Code string, empty by default.
 */
namespace Shared.Data.Entities;

public class DocumentStatus : BaseDbEntity
{
    public string Code { get; set; } = string.Empty;
}
