using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the links between egg graders and products, searched on Id, with a listing of one
/// grader's links.
/// </summary>
public class DBEggGraderProductMappingRepository : DBBaseEntityRepository<EggGraderProductMapping>, IEggGraderProductMappingRepository
{
    public DBEggGraderProductMappingRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<EggGraderProductMapping>> GetByEggGraderIdAsync(Guid eggGraderId)
    {
        // Takes no includes, unlike the product listing in the egg grader product repository; an
        // empty list when nothing matches.
        return await Query().Where(e => e.EggGraderId == eggGraderId).ToListAsync();
    }
}
