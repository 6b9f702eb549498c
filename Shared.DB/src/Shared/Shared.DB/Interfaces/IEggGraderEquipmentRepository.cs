/*
 * Base operations for EggGraderEquipment, plus reading the equipment of one egg grader id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IEggGraderEquipmentRepository : IBaseEntityRepository<EggGraderEquipment>
{
    Task<List<EggGraderEquipment>> GetByEggGraderIdAsync(Guid eggGraderId);
}
