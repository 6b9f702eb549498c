/*
 * Exposes pack spec level records through the shared entity service base, adding one lookup that
 * returns the levels of a given pack spec from the level repository.
 */
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Data.DbContexts;
using Shared.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBPackSpecLevelService : DBBaseEntityService<PackSpecLevel>, IPackSpecLevelService
{
    /// <summary>
    /// Casts the base repository back to its level type; this holds because the constructor hands
    /// the same object to the base.
    /// </summary>
    private IPackSpecLevelRepository _packSpecLevelRepository => (IPackSpecLevelRepository)_repository;

    public DBPackSpecLevelService(AppDbContext dbContext, IPackSpecLevelRepository packSpecLevelRepository, IEntityEventStore entityEventStore)
        : base(dbContext, packSpecLevelRepository, entityEventStore) { }

    public async Task<List<PackSpecLevel>> GetByPackSpecIdAsync(Guid packSpecId, string[]? includes = null)
    {
        return await _packSpecLevelRepository.GetByPackSpecIdAsync(packSpecId, includes);
    }
}
