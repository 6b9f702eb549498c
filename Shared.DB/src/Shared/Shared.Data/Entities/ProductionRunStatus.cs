namespace Shared.Data.Entities;

/// <summary>
/// Status of a production run, identified by its Code.
/// </summary>
public class ProductionRunStatus : BaseDbEntity
{
    public string Code { get; set; } = string.Empty;
}
