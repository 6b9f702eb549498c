/*
 * One packaging material row from IPackagingMaterialService, holding product, unit, required
 * quantity and available quantity.
 */
using Shared.Data.Entities;

namespace Shared.Data.Models;

public class PackagingMaterialStockModel
{
    public Product Product { get; set; } = null!;
    public UOM UOM { get; set; } = null!;
    public decimal RequiredQuantity { get; set; }
    public decimal AvailableQuantity { get; set; }
}
