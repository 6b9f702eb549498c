/*
 * Declares Supplier data access: the base operations, a lookup by code, and listing and paging
 * overloads that take a SupplierFilter. The listing overload can also return deleted rows.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface ISupplierRepository : IBaseEntityRepository<Supplier>
{
    Task<Supplier?> FindByCodeAsync(string code, string[]? includes = null);
    Task<List<Supplier>> GetAllAsync(SupplierFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<List<Supplier>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, SupplierFilter? filter = null, string[]? includes = null);
}
