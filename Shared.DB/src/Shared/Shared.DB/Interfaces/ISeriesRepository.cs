/*
 * Declares Series data access: the base repository operations plus a lookup by code with optional
 * include paths.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ISeriesRepository : IBaseEntityRepository<Series>
{
    Task<Series?> FindByCodeAsync(string code, string[]? includes = null);
}
