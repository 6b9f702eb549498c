using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for LotSequenceCounter rows, searched on Id, with a lookup of the counter for one
/// production date.
/// </summary>
public class DBLotSequenceCounterRepository : DBBaseEntityRepository<LotSequenceCounter>, ILotSequenceCounterRepository
{
    public DBLotSequenceCounterRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<LotSequenceCounter?> FindByProductionDateAsync(DateTime productionDate)
    {
        // Exact equality on ProductionDate, so the value passed must match the stored one, time
        // part included; null when there is no counter.
        return await Query().FirstOrDefaultAsync(e => e.ProductionDate == productionDate);
    }
}
