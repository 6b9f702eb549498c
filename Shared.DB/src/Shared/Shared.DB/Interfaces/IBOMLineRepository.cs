/*
 * Base operations for BOMLine, plus reading every line of one BOM by its id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IBOMLineRepository : IBaseEntityRepository<BOMLine>
{
    Task<List<BOMLine>> GetByBOMIdAsync(Guid bomId);
}
