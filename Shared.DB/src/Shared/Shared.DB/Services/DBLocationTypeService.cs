/*
 * Handles LotType persistence through the generic base entity service, passing it the context, the
 * location type repository and the event store.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBLocationTypeService(
    AppDbContext dbContext,
    ILocationTypeRepository locationTypeRepository,
    IEntityEventStore entityEventStore
) : DBBaseEntityService<LocationType>(dbContext, locationTypeRepository, entityEventStore),
    ILocationTypeService
{
}
