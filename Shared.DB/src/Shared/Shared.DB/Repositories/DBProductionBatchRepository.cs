/*
 * ProductionBatch repository with SearchFields set to Id and one lookup that lists the batches of
 * a production run.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductionBatchRepository : DBBaseEntityRepository<ProductionBatch>, IProductionBatchRepository
{
    public DBProductionBatchRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    /// <summary>
    /// Matches ProductionRunId exactly; an unknown run id gives an empty list.
    /// </summary>
    public async Task<List<ProductionBatch>> GetByProductionRunIdAsync(Guid productionRunId)
    {
        return await Query().Where(e => e.ProductionRunId == productionRunId).ToListAsync();
    }
}
