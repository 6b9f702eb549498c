/*
 * Declares ProductSupplier data access: the base operations plus listing all entries of one
 * product id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductSupplierRepository : IBaseEntityRepository<ProductSupplier>
{
    Task<List<ProductSupplier>> GetAllOfProductAsync(Guid productId);
}
