/*
 * Base operations for EggGraderEquipmentConsumable, plus reading the entries of one grader
 * equipment id, without an includes parameter.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IEggGraderEquipmentConsumableRepository : IBaseEntityRepository<EggGraderEquipmentConsumable>
{
    Task<List<EggGraderEquipmentConsumable>> GetByEggGraderEquipmentIdAsync(Guid eggGraderEquipmentId);
}
