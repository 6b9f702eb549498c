/*
 * Declares ProductPackaging data access: the base operations plus listing by product id with
 * optional include paths.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductPackagingRepository : IBaseEntityRepository<ProductPackaging>
{
    Task<List<ProductPackaging>> GetByProductIdAsync(Guid productId, string[]? includes = null);
}
