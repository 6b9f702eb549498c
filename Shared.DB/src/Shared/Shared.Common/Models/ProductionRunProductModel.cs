/*
 * Wraps a ProductionRunProduct and forwards each property to it. Quantity alone is writable, and
 * setting it changes the wrapped entity that GetEntity returns.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class ProductionRunProductModel(ProductionRunProduct productionRunProduct)
{
    public Guid? Id => productionRunProduct.Id;

    public Document? ProductionOrderDocument => productionRunProduct.ProductionOrderDocument;

    public ProductPackaging? ProductPackaging => productionRunProduct.ProductPackaging;

    public BOM? BOM => productionRunProduct.BOM;

    /// <summary>
    /// The same property that the replenishment service intersects with the grader's track lanes to
    /// pick supplies.
    /// </summary>
    public List<int> Lanes => productionRunProduct.Lanes;

    public decimal Quantity
    {
        get => productionRunProduct.Quantity;
        set => productionRunProduct.Quantity = value;
    }

    public ProductionRunProduct GetEntity() => productionRunProduct;
}
