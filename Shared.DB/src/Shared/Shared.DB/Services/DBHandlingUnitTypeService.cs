/*
 * Exposes HandlingUnitType persistence through the inherited base entity service, supplying it
 * with the context, the repository and the event store.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBHandlingUnitTypeService(
    AppDbContext dbContext,
    IHandlingUnitTypeRepository repository,
    IEntityEventStore entityEventStore
) : DBBaseEntityService<HandlingUnitType>(dbContext, repository, entityEventStore),
    IHandlingUnitTypeService
{
}
