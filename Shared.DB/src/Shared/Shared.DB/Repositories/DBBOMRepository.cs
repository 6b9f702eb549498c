/*
 * BOM repository whose text search covers only the Id. It adds a listing of the BOMs of one
 * product id.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBBOMRepository : DBBaseEntityRepository<BOM>, IBOMRepository
{
    public DBBOMRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<BOM>> GetByProductIdAsync(Guid productId, string[]? includes = null)
    {
        // Goes through Query, so the results are untracked, carry the requested includes, and
        // leave out deleted rows.
        return await Query(includes).Where(e => e.ProductId == productId).ToListAsync();
    }
}
