/*
 * BOM entity service that also lists the BOM records of one product.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IBOMService : IBaseEntityService<BOM>
{
    Task<List<BOM>> GetByProductIdAsync(Guid productId, string[]? includes = null);
}
