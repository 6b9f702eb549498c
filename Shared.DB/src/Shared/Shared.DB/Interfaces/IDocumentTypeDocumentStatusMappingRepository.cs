/*
 * Base operations for DocumentTypeDocumentStatusMapping, plus reading the mappings of one document
 * type id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentTypeDocumentStatusMappingRepository : IBaseEntityRepository<DocumentTypeDocumentStatusMapping>
{
    Task<List<DocumentTypeDocumentStatusMapping>> GetByDocumentTypeIdAsync(Guid documentTypeId, string[]? includes = null);
}
