/*
 * Declares ProductionRunProduct data access: the base operations plus listing the entries of one
 * production run id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunProductRepository : IBaseEntityRepository<ProductionRunProduct>
{
    Task<List<ProductionRunProduct>> GetByProductionRunIdAsync(Guid productionRunId);
}
