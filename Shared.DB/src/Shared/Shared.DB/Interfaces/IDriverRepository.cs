/*
 * Base operations for Driver, plus a lookup by code that returns Driver? when nothing matches.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IDriverRepository : IBaseEntityRepository<Driver>
{
    Task<Driver?> FindByCodeAsync(string code, string[]? includes = null);
}
