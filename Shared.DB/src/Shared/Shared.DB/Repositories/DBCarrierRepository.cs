/*
 * Carrier repository whose search covers Id, Code and Name. It adds lookups by Code or VatNumber,
 * and listing and paging entry points that take a CarrierFilter.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBCarrierRepository : DBBaseEntityRepository<Carrier>, ICarrierRepository
{
    public DBCarrierRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code, e => e.Name];
    }

    public async Task<Carrier?> FindByCodeAsync(string code, string[]? includes = null)
    {
        // Returns the first match only; the row is untracked and deleted rows are excluded,
        // through Query.
        return await Query(includes).FirstOrDefaultAsync(e => e.Code == code);
    }

    public async Task<Carrier?> FindByVatNumberAsync(string vatNumber, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(e => e.VatNumber == vatNumber);
    }

    public async Task<List<Carrier>> GetAllAsync(CarrierFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await Query(includes, includeDeleted).ToListAsync();
    }

    public async Task<List<Carrier>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, CarrierFilter? filter = null, string[]? includes = null)
    {
        // Four arguments ending in a string array bind to the base paging overload, so pages
        // follow CreatedAt and then Id.
        return await GetPaginatedAsync(pageNumber, pageSize, search, includes);
    }
}
