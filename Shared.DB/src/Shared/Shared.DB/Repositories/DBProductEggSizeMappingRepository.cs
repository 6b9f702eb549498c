using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the links between products and egg sizes, searched on Id. It can list links per
/// product directly or through a filter whose includeDeleted choice is passed to Query.
/// </summary>
public class DBProductEggSizeMappingRepository : DBBaseEntityRepository<ProductEggSizeMapping>, IProductEggSizeMappingRepository
{
    public DBProductEggSizeMappingRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<ProductEggSizeMapping>> GetByProductIdAsync(Guid productId, string[]? includes = null)
    {
        // Lists the product's links with the requested includes, using Query's default handling of
        // deleted rows.
        return await Query(includes).Where(e => e.ProductId == productId).ToListAsync();
    }

    public async Task<List<ProductEggSizeMapping>> GetAllAsync(ProductEggSizeMappingFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        // Unlike GetByProductIdAsync, this passes the caller's includeDeleted to Query; a null
        // filter or ProductId returns every link.
        var query = Query(includes, includeDeleted);
        if (filter?.ProductId != null) query = query.Where(m => m.ProductId == filter.ProductId);
        return await query.ToListAsync();
    }
}
