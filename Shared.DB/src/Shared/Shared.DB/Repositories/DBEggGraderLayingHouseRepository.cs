using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the links between egg graders and laying houses, searched on Id, with a listing
/// per grader.
/// </summary>
public class DBEggGraderLayingHouseRepository : DBBaseEntityRepository<EggGraderLayingHouse>, IEggGraderLayingHouseRepository
{
    public DBEggGraderLayingHouseRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<EggGraderLayingHouse>> GetByEggGraderIdAsync(Guid eggGraderId)
    {
        // Returns every link of the grader, with no includes; an empty list when the grader has
        // none.
        return await Query().Where(e => e.EggGraderId == eggGraderId).ToListAsync();
    }
}
