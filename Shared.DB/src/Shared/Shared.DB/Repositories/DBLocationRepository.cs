using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for locations, searched on Id, Code and Name, with optional filters on parent and on
/// the HasStock flag. Listing, counting and paging all pass through the same OfFilter, so for a
/// given search and filter a count agrees with the pages.
/// </summary>
public class DBLocationRepository : DBBaseEntityRepository<Location>, ILocationRepository
{
    public DBLocationRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code, e => e.Name];
    }

    public async Task<List<Location>> GetAllAsync(LocationFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await OfFilter(Query(includes, includeDeleted), filter).ToListAsync();
    }

    public async Task<int> GetCountAsync(string? search, LocationFilter? filter)
    {
        // Counting uses Query() without includes, since only the number of rows is needed.
        return await OfFilter(Search(Query(), search), filter).CountAsync();
    }

    public async Task<List<Location>> GetPaginatedAsync(int pageNumber, int pageSize, string? search, LocationFilter? filter, string[]? includes = null)
    {
        // Search, then filter, then Order with a null argument, then Page, so each page is cut
        // from an already ordered sequence.
        return await Page(Order(OfFilter(Search(Query(includes), search), filter), null), pageNumber, pageSize).ToListAsync();
    }

    private static IQueryable<Location> OfFilter(IQueryable<Location> query, LocationFilter? filter)
    {
        // Each condition applies only when its value is set; HasStock compares the stored flag on
        // the location, not stock computed from movements.
        if (filter?.ParentId != null) query = query.Where(l => l.ParentId == filter.ParentId);
        if (filter?.HasStock != null) query = query.Where(l => l.HasStock == filter.HasStock);
        return query;
    }
}
