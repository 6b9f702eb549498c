/*
 * Exposes pack spec material records through the shared entity service base with no added
 * behaviour; the material repository goes straight to the base for data access.
 */
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Data.DbContexts;
using Shared.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBPackSpecMaterialService : DBBaseEntityService<PackSpecMaterial>, IPackSpecMaterialService
{
    public DBPackSpecMaterialService(AppDbContext dbContext, IPackSpecMaterialRepository packSpecMaterialRepository, IEntityEventStore entityEventStore) : base(dbContext, packSpecMaterialRepository, entityEventStore)
    {
    }
}
