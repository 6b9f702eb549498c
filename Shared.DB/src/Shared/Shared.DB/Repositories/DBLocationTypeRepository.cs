using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for LocationType rows with text search on Id only and no queries of its own.
/// </summary>
public class DBLocationTypeRepository : DBBaseEntityRepository<LocationType>, ILocationTypeRepository
{
    public DBLocationTypeRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }
}
