/*
 * Country entity service with a nullable lookup by Iso2 code.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ICountryService : IBaseEntityService<Country>
{
    Task<Country?> FindByIso2Async(string iso2, string[]? includes = null);
}
