/*
 * A product's quantities in and out, and its on-hand quantity.
 */
namespace Shared.Data.ValueObjects;

public class StockBalance
{
    public Guid ProductId { get; set; }
    public decimal QuantityIn { get; set; }
    public decimal QuantityOut { get; set; }
    public decimal OnHand { get; set; }
}
