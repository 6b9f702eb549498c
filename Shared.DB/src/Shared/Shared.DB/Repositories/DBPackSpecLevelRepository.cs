using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the levels of pack specifications, searched on Id, with a listing of all levels
/// of one pack spec.
/// </summary>
public class DBPackSpecLevelRepository : DBBaseEntityRepository<PackSpecLevel>, IPackSpecLevelRepository
{
    public DBPackSpecLevelRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<PackSpecLevel>> GetByPackSpecIdAsync(Guid packSpecId, string[]? includes = null)
    {
        // Includes are applied by Query, so navigations load in the same query; an unknown pack
        // spec gives an empty list.
        return await Query(includes).Where(e => e.PackSpecId == packSpecId).ToListAsync();
    }
}
