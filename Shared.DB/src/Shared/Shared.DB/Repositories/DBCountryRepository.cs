/*
 * Country repository whose search covers Id and Name. It adds a lookup by Iso2 code.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBCountryRepository : DBBaseEntityRepository<Country>, ICountryRepository
{
    public DBCountryRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Name];
    }

    public async Task<Country?> FindByIso2Async(string iso2, string[]? includes = null)
    {
        // An exact, untracked match through Query, so deleted countries are not returned.
        return await Query(includes).FirstOrDefaultAsync(e => e.Iso2 == iso2);
    }
}
