/*
 * ProductionRunSupply repository with SearchFields set to Id and a lookup listing the supplies of
 * one production run.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductionRunSupplyRepository : DBBaseEntityRepository<ProductionRunSupply>, IProductionRunSupplyRepository
{
    public DBProductionRunSupplyRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    /// <summary>
    /// Empty list, never null, when no supply row matches the run id.
    /// </summary>
    public async Task<List<ProductionRunSupply>> GetByProductionRunIdAsync(Guid productionRunId)
    {
        return await Query().Where(e => e.ProductionRunId == productionRunId).ToListAsync();
    }
}
