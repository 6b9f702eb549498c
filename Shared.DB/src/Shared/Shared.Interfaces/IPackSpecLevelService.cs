/*
 * PackSpecLevel service that also lists the levels of one PackSpec.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IPackSpecLevelService : IBaseEntityService<PackSpecLevel>
{
    Task<List<PackSpecLevel>> GetByPackSpecIdAsync(Guid packSpecId, string[]? includes = null);
}
