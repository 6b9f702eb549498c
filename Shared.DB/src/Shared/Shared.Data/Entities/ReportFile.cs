/*
 * A named report file whose contents are a nullable byte array.
 */
namespace Shared.Data.Entities;

public class ReportFile : BaseDbEntity
{
    public string Name { get; set; } = string.Empty;
    public byte[]? Data { get; set; }
}
