/*
 * The RawStockLevel shape with loaded entities instead of ids, and quantity named Available.
 */
using Shared.Data.Entities;

namespace Shared.Data.Models;

public class StockLevel
{
    public Product Product { get; set; } = null!;
    public Lot? Lot { get; set; }
    public HandlingUnit? HandlingUnit { get; set; }
    public Location Location { get; set; } = null!;
    public decimal Available { get; set; }
}
