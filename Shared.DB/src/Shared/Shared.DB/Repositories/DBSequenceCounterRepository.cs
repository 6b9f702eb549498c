/*
 * SequenceCounter repository whose one lookup finds a counter by the hash of its scope key.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBSequenceCounterRepository : DBBaseEntityRepository<SequenceCounter>, ISequenceCounterRepository
{
    public DBSequenceCounterRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    /// <summary>
    /// Byte arrays are compared by content in SQL; the unique index on ScopeKeyHash allows at most
    /// one match, otherwise null comes back.
    /// </summary>
    public async Task<SequenceCounter?> FindByScopeKeyHashAsync(byte[] scopeKeyHash)
    {
        return await Query().FirstOrDefaultAsync(e => e.ScopeKeyHash == scopeKeyHash);
    }
}
