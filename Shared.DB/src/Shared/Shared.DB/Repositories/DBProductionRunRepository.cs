/*
 * ProductionRun repository whose two finders share the private Unfinished query, so both apply the
 * same rule for which runs are still open.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductionRunRepository : DBBaseEntityRepository<ProductionRun>, IProductionRunRepository
{
    public DBProductionRunRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    /// <summary>
    /// Null when the grader has no unfinished run; includes pass straight through to Query.
    /// </summary>
    public async Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null)
    {
        return await Unfinished(includes).FirstOrDefaultAsync(r => r.EggGraderId == eggGraderId);
    }

    public async Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null)
    {
        return await Unfinished(includes).ToListAsync();
    }

    /// <summary>A run is unfinished while its status's code is not "finished".</summary>
    private IQueryable<ProductionRun> Unfinished(string[]? includes)
    {
        // Worked cases: status code "running" is kept, "finished" is dropped, and a run with no
        // linked status is kept.
        return Query(includes).Where(r => r.ProductionRunStatus == null || r.ProductionRunStatus.Code != "finished");
    }
}
