/*
 * Base operations for DocumentLineAllocation, plus reading the allocations of one document line
 * id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentLineAllocationRepository : IBaseEntityRepository<DocumentLineAllocation>
{
    Task<List<DocumentLineAllocation>> GetByDocumentLineIdAsync(Guid documentLineId, string[]? includes = null);
}
