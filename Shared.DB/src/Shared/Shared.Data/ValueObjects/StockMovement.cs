/*
 * One entry of the stock history read: date, document, product, optional lot, location and
 * quantity.
 */
using Shared.Data.Entities;

namespace Shared.Data.ValueObjects;

public class StockMovement
{
    public DateTime Date { get; set; }
    public Document Document { get; set; } = null!;
    public Product Product { get; set; } = null!;
    public Lot? Lot { get; set; }
    public Location Location { get; set; } = null!;
    public decimal Quantity { get; set; }
}
