/*
 * Base operations for DocumentLine, plus reading the lines of one document id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentLineRepository : IBaseEntityRepository<DocumentLine>
{
    Task<List<DocumentLine>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null);
}
