/*
 * TradeLot repository searching on Id and Code; FindByCodeAsync returns the first lot with exactly
 * that code, loading the requested includes, or null.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBTradeLotRepository : DBBaseEntityRepository<TradeLot>, ITradeLotRepository
{
    public DBTradeLotRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code];
    }

    public async Task<TradeLot?> FindByCodeAsync(string code, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(e => e.Code == code);
    }
}
