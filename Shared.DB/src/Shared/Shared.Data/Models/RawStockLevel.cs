/*
 * Stock quantity per location and product, with optional lot and handling unit, all held as ids.
 */
namespace Shared.Data.Models;

public class RawStockLevel
{
    public Guid ProductId { get; set; }
    public Guid? LotId { get; set; }
    public Guid? HandlingUnitId { get; set; }
    public Guid LocationId { get; set; }
    public decimal Quantity { get; set; }
}
