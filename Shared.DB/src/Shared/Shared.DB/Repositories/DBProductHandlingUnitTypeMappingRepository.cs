using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the links between products and handling unit types, searched on Id, with one
/// filtered listing.
/// </summary>
public class DBProductHandlingUnitTypeMappingRepository : DBBaseEntityRepository<ProductHandlingUnitTypeMapping>, IProductHandlingUnitTypeMappingRepository
{
    public DBProductHandlingUnitTypeMappingRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<ProductHandlingUnitTypeMapping>> GetAllAsync(ProductHandlingUnitTypeMappingFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        // Passes includes and includeDeleted to Query; a null filter or ProductId returns every
        // link, otherwise only that product's links.
        var query = Query(includes, includeDeleted);
        if (filter?.ProductId != null) query = query.Where(m => m.ProductId == filter.ProductId);
        return await query.ToListAsync();
    }
}
