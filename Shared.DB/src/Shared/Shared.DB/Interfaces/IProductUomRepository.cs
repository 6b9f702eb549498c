/*
 * Declares ProductUom data access: the base operations plus listing the entries of one product id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductUomRepository : IBaseEntityRepository<ProductUom>
{
    Task<List<ProductUom>> GetByProductIdAsync(Guid productId);
}
