/*
 * DocumentLineAllocation service that also lists every allocation of one document line.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IDocumentLineAllocationService : IBaseEntityService<DocumentLineAllocation>
{
    Task<List<DocumentLineAllocation>> GetByDocumentLineIdAsync(Guid documentLineId, string[]? includes = null);
}
