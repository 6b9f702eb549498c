/*
 * UOM entity service that adds a read of the system base unit, typed as non-null.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IUOMService : IBaseEntityService<UOM>
{
    Task<UOM> GetSystemBaseUnitAsync(string[]? includes = null);
}
