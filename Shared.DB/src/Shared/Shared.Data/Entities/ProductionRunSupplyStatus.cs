/*
 * Production run supply status identified by its Code string.
 */
namespace Shared.Data.Entities;

public class ProductionRunSupplyStatus : BaseDbEntity
{
    public string Code { get; set; } = string.Empty;
}
