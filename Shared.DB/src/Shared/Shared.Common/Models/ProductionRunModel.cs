/*
 * Read-only wrapper over a ProductionRun whose properties read the entity on every access.
 * CurrentProductionBatch sorts the batches by CreatedAt each time and returns a new wrapper, or
 * null when there are none.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class ProductionRunModel(ProductionRun productionRun)
{
    public Guid? OriginLocationId => productionRun.OriginLocationId;

    public EggGrader? EggGrader => productionRun.EggGrader;

    public List<ProductionRunProduct>? ProductionRunProducts => productionRun.ProductionRunProducts;

    public List<ProductionRunSupply>? ProductionRunSupplies => productionRun.ProductionRunSupplies;

    /// <summary>The run's newest batch.</summary>
    public ProductionBatchModel? CurrentProductionBatch =>
        (productionRun.ProductionBatches ?? []).OrderByDescending(b => b.CreatedAt)
            .Select(b => new ProductionBatchModel(b)).FirstOrDefault();
}
