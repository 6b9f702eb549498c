/*
 * Base operations for EggGraderProduct, plus reading one grader's products with optional includes.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IEggGraderProductRepository : IBaseEntityRepository<EggGraderProduct>
{
    Task<List<EggGraderProduct>> GetByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null);
}
