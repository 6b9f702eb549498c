/*
 * Series entity service with a nullable lookup by code.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ISeriesService : IBaseEntityService<Series>
{
    Task<Series?> FindByCodeAsync(string code, string[]? includes = null);
}
