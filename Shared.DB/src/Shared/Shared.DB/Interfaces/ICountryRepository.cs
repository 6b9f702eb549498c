/*
 * Base operations for Country, plus a lookup by Iso2 code that returns Country? when nothing
 * matches.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ICountryRepository : IBaseEntityRepository<Country>
{
    Task<Country?> FindByIso2Async(string iso2, string[]? includes = null);
}
