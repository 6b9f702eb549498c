/*
 * Handles LotType persistence through the generic base entity service, which receives the shared
 * context, the lot type repository and the event store.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBLotTypeService(
    AppDbContext dbContext,
    ILotTypeRepository lotTypeRepository,
    IEntityEventStore entityEventStore
) : DBBaseEntityService<LotType>(dbContext, lotTypeRepository, entityEventStore), ILotTypeService
{
    private readonly ILotTypeRepository _lotTypeRepository = lotTypeRepository;
}
