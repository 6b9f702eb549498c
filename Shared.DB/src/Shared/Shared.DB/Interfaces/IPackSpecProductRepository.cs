/*
 * Base operations for PackSpecProduct, plus reads by pack spec id and by product id, of which only
 * the latter takes includes.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IPackSpecProductRepository : IBaseEntityRepository<PackSpecProduct>
{
    Task<List<PackSpecProduct>> GetByPackSpecIdAsync(Guid packSpecId);
    Task<List<PackSpecProduct>> GetByProductIdAsync(Guid productId, string[]? includes = null);
}
