/*
 * Customer service that adds nullable lookups by code and by VAT number. It also adds list and
 * paged reads narrowed by an optional CustomerFilter, next to the unfiltered base forms.
 */
using Shared.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface ICustomerService : IBaseEntityService<Customer>
{
    Task<Customer?> FindByCodeAsync(string code, string[]? includes = null);
    Task<Customer?> FindByVatNumberAsync(string vatNumber, string[]? includes = null);
    Task<List<Customer>> GetAllAsync(CustomerFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<PaginatedResult<Customer>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, CustomerFilter? filter = null, string[]? includes = null);
}
