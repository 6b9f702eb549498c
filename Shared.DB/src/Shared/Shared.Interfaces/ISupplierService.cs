/*
 * Supplier service with a nullable lookup by code, and list and paged reads taking an optional
 * SupplierFilter. It also saves a supplier's laying houses and product types one record at a time.
 */
using Shared.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface ISupplierService : IBaseEntityService<Supplier>
{
    Task<List<Supplier>> GetAllAsync(SupplierFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<PaginatedResult<Supplier>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, SupplierFilter? filter = null, string[]? includes = null);
    Task<Supplier?> FindByCodeAsync(string code, string[]? includes = null);
    Task SaveSupplierLayingHouseAsync(SupplierLayingHouse supplierLayingHouse);
    Task SaveSupplierProductTypeAsync(SupplierProductType supplierProductType);
}
