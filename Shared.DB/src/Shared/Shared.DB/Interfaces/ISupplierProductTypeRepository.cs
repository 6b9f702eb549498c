/*
 * Declares SupplierProductType data access: the base operations plus listing the entries of one
 * supplier id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ISupplierProductTypeRepository : IBaseEntityRepository<SupplierProductType>
{
    Task<List<SupplierProductType>> GetBySupplierIdAsync(Guid supplierId);
}
