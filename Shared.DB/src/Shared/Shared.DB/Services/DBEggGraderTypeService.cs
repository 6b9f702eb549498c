/*
 * Binds EggGraderType to the generic base entity service, passing it the context, the matching
 * repository and the event store with no added behaviour.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBEggGraderTypeService(
    AppDbContext dbContext,
    IEggGraderTypeRepository eggGraderTypeRepository,
    IEntityEventStore entityEventStore
) : DBBaseEntityService<EggGraderType>(dbContext, eggGraderTypeRepository, entityEventStore),
    IEggGraderTypeService;
