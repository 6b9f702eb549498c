/*
 * Base operations for EggGraderProductMapping, plus reading the mappings of one egg grader id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IEggGraderProductMappingRepository : IBaseEntityRepository<EggGraderProductMapping>
{
    Task<List<EggGraderProductMapping>> GetByEggGraderIdAsync(Guid eggGraderId);
}
