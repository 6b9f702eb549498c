/*
 * Wraps a ProductionBatch; GetEntity returns that same instance.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class ProductionBatchModel(ProductionBatch productionBatch)
{
    public ProductionBatch GetEntity() => productionBatch;
}
