using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for EggGraderProduct rows, searched on Id, with a listing of one grader's products.
/// </summary>
public class DBEggGraderProductRepository : DBBaseEntityRepository<EggGraderProduct>, IEggGraderProductRepository
{
    public DBEggGraderProductRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<EggGraderProduct>> GetByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null)
    {
        // Includes are passed to Query so callers can load navigations in the same query; an
        // unknown grader gives an empty list.
        return await Query(includes).Where(e => e.EggGraderId == eggGraderId).ToListAsync();
    }
}
