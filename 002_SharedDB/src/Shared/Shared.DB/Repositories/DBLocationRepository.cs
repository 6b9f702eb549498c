using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBLocationRepository : DBBaseEntityRepository<Location>, ILocationRepository
{
    public DBLocationRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code, e => e.Name];
    }

    public async Task<List<Location>> GetAllAsync(LocationFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        var query = Query(includes, includeDeleted);
        if (filter?.ParentId != null) query = query.Where(l => l.ParentId == filter.ParentId);
        if (filter?.HasStock != null) query = query.Where(l => l.HasStock == filter.HasStock);
        return await query.ToListAsync();
    }
}
