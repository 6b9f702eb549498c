/*
 * Lot repository that adds a LotFilter to full reads and to filter-scoped last-update and
 * incremental reads.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface ILotRepository : IBaseEntityRepository<Lot>
{
    /// <summary>
    /// Unlike the filtered GetAllAsync overloads of the other repositories, this one has no
    /// includeDeleted parameter.
    /// </summary>
    Task<List<Lot>> GetAllAsync(LotFilter? filter = null, string[]? includes = null);
    Task<DateTime?> GetLastUpdatedAtAsync(LotFilter? filter = null, bool includeDeleted = false);
    Task<List<Lot>> GetUpdatedSinceAsync(DateTime dateTime, LotFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
}
