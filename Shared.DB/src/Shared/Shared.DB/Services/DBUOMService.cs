/*
 * Adds to the base UOM service a lookup of the unit flagged as the system base unit.
 */
#nullable disable

using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.DB.Services;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBUOMService : DBBaseEntityService<UOM>, IUOMService
{
    public DBUOMService(AppDbContext dbContext, IUOMRepository uomRepository, IEntityEventStore entityEventStore) : base(dbContext, uomRepository, entityEventStore)
    {
    }

    /// <summary>
    /// Loads every UOM through the base GetAllAsync and returns the first one with IsSystemBaseUnit
    /// set; First throws InvalidOperationException when no unit is flagged.
    /// </summary>
    public async Task<UOM> GetSystemBaseUnitAsync(string[] includes = null)
    {
        var uoms = await GetAllAsync();

        return uoms.First(u => u.IsSystemBaseUnit);
    }
}
