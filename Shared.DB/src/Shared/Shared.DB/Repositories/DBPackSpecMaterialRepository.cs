using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the materials of pack spec levels, searched on Id, with a listing of one level's
/// materials.
/// </summary>
public class DBPackSpecMaterialRepository : DBBaseEntityRepository<PackSpecMaterial>, IPackSpecMaterialRepository
{
    public DBPackSpecMaterialRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<PackSpecMaterial>> GetByPackSpecLevelIdAsync(Guid packSpecLevelId)
    {
        // Takes no includes, so only the material rows from Query() are returned; an empty list
        // when the level has none.
        return await Query().Where(e => e.PackSpecLevelId == packSpecLevelId).ToListAsync();
    }
}
