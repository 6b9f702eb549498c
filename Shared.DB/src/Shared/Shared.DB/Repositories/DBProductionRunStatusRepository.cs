/*
 * ProductionRunStatus repository with no queries of its own; the constructor only sets
 * SearchFields to Id and Code.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductionRunStatusRepository : DBBaseEntityRepository<ProductionRunStatus>, IProductionRunStatusRepository
{
    public DBProductionRunStatusRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code];
    }
}
