/*
 * One stock-level line; the replenishment service orders these oldest lot first.
 */
using Shared.Data.Models;

namespace Shared.Common.Models;

public class ReplenishmentLineModel
{
    public StockLevel StockLevel { get; set; } = null!;
}
