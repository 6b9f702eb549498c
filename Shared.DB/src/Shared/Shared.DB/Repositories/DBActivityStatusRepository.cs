/*
 * Repository for ActivityStatus entities on the shared base repository, whose constructor sets the
 * overridden SearchFields to the Id, Code and Description selectors.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBActivityStatusRepository : DBBaseEntityRepository<ActivityStatus>, IActivityStatusRepository
{
    protected sealed override Expression<Func<ActivityStatus, object>>[] SearchFields { get; init; }

    public DBActivityStatusRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [c => c.Id, c => c.Code, c => c.Description];
    }
}
