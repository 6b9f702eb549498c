/*
 * Service for DocumentTypeDocumentStatusMapping records that also lists every mapping of one
 * document type.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IDocumentTypeDocumentStatusMappingService : IBaseEntityService<DocumentTypeDocumentStatusMapping>
{
    Task<List<DocumentTypeDocumentStatusMapping>> GetByDocumentTypeIdAsync(Guid documentTypeId, string[]? includes = null);
}
