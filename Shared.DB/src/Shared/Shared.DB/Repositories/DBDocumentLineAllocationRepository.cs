/*
 * DocumentLineAllocation repository whose search covers only the Id. It adds a listing of the
 * allocations of one document line.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBDocumentLineAllocationRepository : DBBaseEntityRepository<DocumentLineAllocation>, IDocumentLineAllocationRepository
{
    public DBDocumentLineAllocationRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<DocumentLineAllocation>> GetByDocumentLineIdAsync(Guid documentLineId, string[]? includes = null)
    {
        // Goes through Query, so the rows are untracked, carry the requested includes, and leave
        // out deleted allocations.
        return await Query(includes).Where(e => e.DocumentLineId == documentLineId).ToListAsync();
    }
}
