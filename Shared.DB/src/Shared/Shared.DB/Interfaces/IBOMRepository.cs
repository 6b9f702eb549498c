/*
 * Base operations for BOM, plus reading the BOMs linked to one product id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IBOMRepository : IBaseEntityRepository<BOM>
{
    Task<List<BOM>> GetByProductIdAsync(Guid productId, string[]? includes = null);
}
