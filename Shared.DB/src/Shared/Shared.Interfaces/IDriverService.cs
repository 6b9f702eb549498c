/*
 * Driver entity service with a nullable lookup by code.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IDriverService : IBaseEntityService<Driver>
{
    Task<Driver?> FindByCodeAsync(string code, string[]? includes = null);
}
