/*
 * Base operations for EggGraderLayingHouse, plus reading the entries of one egg grader id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IEggGraderLayingHouseRepository : IBaseEntityRepository<EggGraderLayingHouse>
{
    Task<List<EggGraderLayingHouse>> GetByEggGraderIdAsync(Guid eggGraderId);
}
