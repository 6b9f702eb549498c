/*
 * DocumentProductionBatch repository whose search covers only the Id. It adds a listing of the
 * entries of one document id.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBDocumentProductionBatchRepository : DBBaseEntityRepository<DocumentProductionBatch>, IDocumentProductionBatchRepository
{
    public DBDocumentProductionBatchRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<DocumentProductionBatch>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null)
    {
        // Goes through Query, so the rows are untracked, carry the requested includes, and leave
        // out deleted entries.
        return await Query(includes).Where(e => e.DocumentId == documentId).ToListAsync();
    }
}
