/*
 * Service for EggGraderProductionSystemMapping records that also lists those of one EggGrader.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IEggGraderProductionSystemMappingService : IBaseEntityService<EggGraderProductionSystemMapping>
{
    Task<List<EggGraderProductionSystemMapping>> GetByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null);
}
