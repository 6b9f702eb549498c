using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for packaging material allocations, searched on Id, with a listing of all allocations
/// of one document.
/// </summary>
public class DBPackagingMaterialAllocationRepository : DBBaseEntityRepository<PackagingMaterialAllocation>, IPackagingMaterialAllocationRepository
{
    public DBPackagingMaterialAllocationRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<PackagingMaterialAllocation>> GetByDocumentIdAsync(Guid documentId)
    {
        // Returns every allocation of the document without includes; an empty list when the
        // document has none.
        return await Query().Where(e => e.DocumentId == documentId).ToListAsync();
    }
}
