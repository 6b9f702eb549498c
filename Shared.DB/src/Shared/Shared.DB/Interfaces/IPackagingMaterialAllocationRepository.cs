/*
 * Declares PackagingMaterialAllocation data access: the base operations plus listing every
 * allocation of one document id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IPackagingMaterialAllocationRepository : IBaseEntityRepository<PackagingMaterialAllocation>
{
    Task<List<PackagingMaterialAllocation>> GetByDocumentIdAsync(Guid documentId);
}
