using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the equipment of egg graders, searched on Id, with a listing of all equipment of
/// one grader.
/// </summary>
public class DBEggGraderEquipmentRepository : DBBaseEntityRepository<EggGraderEquipment>, IEggGraderEquipmentRepository
{
    public DBEggGraderEquipmentRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<EggGraderEquipment>> GetByEggGraderIdAsync(Guid eggGraderId)
    {
        // Builds on Query() with no includes; an unknown grader id gives an empty list.
        return await Query().Where(e => e.EggGraderId == eggGraderId).ToListAsync();
    }
}
