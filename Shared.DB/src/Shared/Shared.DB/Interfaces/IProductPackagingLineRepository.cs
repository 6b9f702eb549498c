/*
 * Declares ProductPackagingLine data access: the base operations plus listing the lines of one
 * ProductPackaging id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductPackagingLineRepository : IBaseEntityRepository<ProductPackagingLine>
{
    Task<List<ProductPackagingLine>> GetByProductPackagingIdAsync(Guid productPackagingId);
}
