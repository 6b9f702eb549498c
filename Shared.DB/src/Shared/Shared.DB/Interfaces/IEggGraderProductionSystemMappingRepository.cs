/*
 * Base operations for EggGraderProductionSystemMapping, plus reading one grader's mappings with
 * optional includes.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IEggGraderProductionSystemMappingRepository : IBaseEntityRepository<EggGraderProductionSystemMapping>
{
    Task<List<EggGraderProductionSystemMapping>> GetByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null);
}
