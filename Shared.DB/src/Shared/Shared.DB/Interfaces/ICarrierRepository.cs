/*
 * Carrier repository that adds lookups by code and by VAT number, each returning Carrier? when
 * nothing matches, and a CarrierFilter on full reads and paging.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface ICarrierRepository : IBaseEntityRepository<Carrier>
{
    Task<Carrier?> FindByCodeAsync(string code, string[]? includes = null);
    Task<Carrier?> FindByVatNumberAsync(string vatNumber, string[]? includes = null);
    /// <summary>
    /// The filter comes first, ahead of includes, so positional calls differ from calls to the base
    /// GetAllAsync.
    /// </summary>
    Task<List<Carrier>> GetAllAsync(CarrierFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<List<Carrier>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, CarrierFilter? filter = null, string[]? includes = null);
}
