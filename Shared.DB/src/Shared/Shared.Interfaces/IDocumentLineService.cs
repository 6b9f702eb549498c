/*
 * DocumentLine service that also lists the lines of one document.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IDocumentLineService : IBaseEntityService<DocumentLine>
{
    Task<List<DocumentLine>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null);
}
