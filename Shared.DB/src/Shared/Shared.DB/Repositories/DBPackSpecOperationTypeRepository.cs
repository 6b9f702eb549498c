using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the operation types linked to pack specs, searched on Id, with a listing of one
/// pack spec's entries.
/// </summary>
public class DBPackSpecOperationTypeRepository : DBBaseEntityRepository<PackSpecOperationType>, IPackSpecOperationTypeRepository
{
    public DBPackSpecOperationTypeRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<PackSpecOperationType>> GetByPackSpecIdAsync(Guid packSpecId)
    {
        // Returns all entries of the pack spec through Query() without includes; an empty list
        // when there are none.
        return await Query().Where(e => e.PackSpecId == packSpecId).ToListAsync();
    }
}
