/*
 * Location service that adds list and paged reads narrowed by an optional LocationFilter, next to
 * the unfiltered base forms.
 */
using Shared.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface ILocationService : IBaseEntityService<Location>
{
    Task<List<Location>> GetAllAsync(LocationFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<PaginatedResult<Location>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, LocationFilter? filter = null, string[]? includes = null);
}
