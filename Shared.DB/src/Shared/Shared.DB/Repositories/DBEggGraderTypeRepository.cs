using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for EggGraderType rows with text search on Id only and no queries of its own.
/// </summary>
public class DBEggGraderTypeRepository : DBBaseEntityRepository<EggGraderType>, IEggGraderTypeRepository
{
    public DBEggGraderTypeRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }
}
