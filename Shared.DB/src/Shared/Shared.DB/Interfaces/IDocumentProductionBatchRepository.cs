/*
 * Base operations for DocumentProductionBatch, plus reading the entries linked to one document id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentProductionBatchRepository : IBaseEntityRepository<DocumentProductionBatch>
{
    Task<List<DocumentProductionBatch>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null);
}
