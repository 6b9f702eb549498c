/*
 * Declares SupplierLayingHouse data access: the base operations plus listing the entries of one
 * supplier id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ISupplierLayingHouseRepository : IBaseEntityRepository<SupplierLayingHouse>
{
    Task<List<SupplierLayingHouse>> GetBySupplierIdAsync(Guid supplierId);
}
