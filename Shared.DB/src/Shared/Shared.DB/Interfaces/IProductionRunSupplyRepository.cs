/*
 * Declares ProductionRunSupply data access: the base operations plus listing the supplies of one
 * production run id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunSupplyRepository : IBaseEntityRepository<ProductionRunSupply>
{
    Task<List<ProductionRunSupply>> GetByProductionRunIdAsync(Guid productionRunId);
}
