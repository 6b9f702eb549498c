/*
 * PackSpecProduct service that also lists those records for one product.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IPackSpecProductService : IBaseEntityService<PackSpecProduct>
{
    Task<List<PackSpecProduct>> GetByProductIdAsync(Guid productId, string[]? includes = null);
}
