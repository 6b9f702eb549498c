/*
 * Repository for Driver rows, searched on Id, Code and Name, with a lookup of one driver by exact
 * Code.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBDriverRepository : DBBaseEntityRepository<Driver>, IDriverRepository
{
    public DBDriverRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code, e => e.Name];
    }

    public async Task<Driver?> FindByCodeAsync(string code, string[]? includes = null)
    {
        // Returns null when no driver has the given code.
        return await Query(includes).FirstOrDefaultAsync(e => e.Code == code);
    }
}
