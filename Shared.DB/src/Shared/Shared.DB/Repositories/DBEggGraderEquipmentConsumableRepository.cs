using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the consumables attached to egg grader equipment, searched on Id, with a listing
/// by equipment.
/// </summary>
public class DBEggGraderEquipmentConsumableRepository : DBBaseEntityRepository<EggGraderEquipmentConsumable>, IEggGraderEquipmentConsumableRepository
{
    public DBEggGraderEquipmentConsumableRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<EggGraderEquipmentConsumable>> GetByEggGraderEquipmentIdAsync(Guid eggGraderEquipmentId)
    {
        // Takes no includes argument, so callers can't ask for navigations here; an unknown id
        // gives an empty list.
        return await Query().Where(e => e.EggGraderEquipmentId == eggGraderEquipmentId).ToListAsync();
    }
}
