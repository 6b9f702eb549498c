/*
 * Stock tracking type identified by its Code string.
 */
namespace Shared.Data.Entities;

public class StockTrackingType : BaseDbEntity
{
    public string Code { get; set; } = string.Empty;
}
