/*
 * BOMLine repository whose text search covers only the Id. It adds a listing of the lines that
 * belong to one BOM id.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBBOMLineRepository : DBBaseEntityRepository<BOMLine>, IBOMLineRepository
{
    public DBBOMLineRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<BOMLine>> GetByBOMIdAsync(Guid bomId)
    {
        // This method takes no include paths, so navigations are never loaded, and deleted lines
        // stay hidden by Query.
        return await Query().Where(e => e.BOMId == bomId).ToListAsync();
    }
}
