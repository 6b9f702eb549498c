/*
 * ProductionRunProduct repository: SearchFields holds Id, and GetByProductionRunIdAsync lists the
 * products tied to one production run.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductionRunProductRepository : DBBaseEntityRepository<ProductionRunProduct>, IProductionRunProductRepository
{
    public DBProductionRunProductRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    /// <summary>
    /// Returns an empty list, not null, when the run has no products or the id matches no run.
    /// </summary>
    public async Task<List<ProductionRunProduct>> GetByProductionRunIdAsync(Guid productionRunId)
    {
        return await Query().Where(e => e.ProductionRunId == productionRunId).ToListAsync();
    }
}
