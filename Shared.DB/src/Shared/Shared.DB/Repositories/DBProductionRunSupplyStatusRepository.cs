/*
 * ProductionRunSupplyStatus repository that only sets SearchFields to Id and Code; every query it
 * offers comes from the base class.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductionRunSupplyStatusRepository : DBBaseEntityRepository<ProductionRunSupplyStatus>, IProductionRunSupplyStatusRepository
{
    public DBProductionRunSupplyStatusRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code];
    }
}
