/*
 * DocumentLine repository whose search covers Id and Description. It adds a listing of the lines
 * of one document id.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBDocumentLineRepository : DBBaseEntityRepository<DocumentLine>, IDocumentLineRepository
{
    public DBDocumentLineRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Description];
    }

    public async Task<List<DocumentLine>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null)
    {
        // Goes through Query, so the rows are untracked, carry the requested includes, and leave
        // out deleted lines.
        return await Query(includes).Where(e => e.DocumentId == documentId).ToListAsync();
    }
}
