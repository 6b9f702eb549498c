/*
 * Location repository that adds a LocationFilter to full reads, counting and paging.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface ILocationRepository : IBaseEntityRepository<Location>
{
    Task<List<Location>> GetAllAsync(LocationFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// search and filter have no defaults here or in the paging overload, so both must be passed,
    /// with null allowed.
    /// </summary>
    Task<int> GetCountAsync(string? search, LocationFilter? filter);
    Task<List<Location>> GetPaginatedAsync(int pageNumber, int pageSize, string? search, LocationFilter? filter, string[]? includes = null);
}
