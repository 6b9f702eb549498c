/*
 * A product's quantity, optionally tied to one product packaging.
 */
namespace Shared.Data.Models;

public class ProductQuantity
{
    public Guid ProductId { get; set; }
    public Guid? ProductPackagingId { get; set; }
    public decimal Quantity { get; set; }
}
