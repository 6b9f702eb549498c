/*
 * Supplier repository searching on Id, Code and Name, with a code finder and list and page methods
 * that forward to the inherited Query and GetPaginatedAsync.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBSupplierRepository : DBBaseEntityRepository<Supplier>, ISupplierRepository
{
    public DBSupplierRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code, e => e.Name];
    }

    public async Task<Supplier?> FindByCodeAsync(string code, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(e => e.Code == code);
    }

    /// <summary>
    /// Loads every row of the query built from includes and includeDeleted.
    /// </summary>
    public async Task<List<Supplier>> GetAllAsync(SupplierFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await Query(includes, includeDeleted).ToListAsync();
    }

    public async Task<List<Supplier>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, SupplierFilter? filter = null, string[]? includes = null)
    {
        // Calls the inherited overload, not itself: a string array as fourth argument cannot bind
        // to this method's SupplierFilter parameter.
        return await GetPaginatedAsync(pageNumber, pageSize, search, includes);
    }
}
