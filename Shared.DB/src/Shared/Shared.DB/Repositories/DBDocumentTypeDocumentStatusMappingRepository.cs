/*
 * Repository for the links between document types and document statuses, searched on Id only.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBDocumentTypeDocumentStatusMappingRepository : DBBaseEntityRepository<DocumentTypeDocumentStatusMapping>, IDocumentTypeDocumentStatusMappingRepository
{
    public DBDocumentTypeDocumentStatusMappingRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<DocumentTypeDocumentStatusMapping>> GetByDocumentTypeIdAsync(Guid documentTypeId, string[]? includes = null)
    {
        // Returns every link of one document type, with the requested navigations included; an
        // unknown id gives an empty list, not null.
        return await Query(includes).Where(e => e.DocumentTypeId == documentTypeId).ToListAsync();
    }
}
