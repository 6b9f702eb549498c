/*
 * Customer repository that adds lookups by code and by VAT number, each returning Customer? when
 * nothing matches, and a CustomerFilter on full reads and paging.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface ICustomerRepository : IBaseEntityRepository<Customer>
{
    Task<Customer?> FindByCodeAsync(string code, string[]? includes = null);
    Task<Customer?> FindByVatNumberAsync(string vatNumber, string[]? includes = null);
    /// <summary>
    /// The filter comes first, ahead of includes, so positional calls differ from calls to the base
    /// GetAllAsync.
    /// </summary>
    Task<List<Customer>> GetAllAsync(CustomerFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<List<Customer>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, CustomerFilter? filter = null, string[]? includes = null);
}
