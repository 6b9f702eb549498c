/*
 * Declares ProductionBatch data access: the base operations plus listing by production run id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionBatchRepository : IBaseEntityRepository<ProductionBatch>
{
    Task<List<ProductionBatch>> GetByProductionRunIdAsync(Guid productionRunId);
}
