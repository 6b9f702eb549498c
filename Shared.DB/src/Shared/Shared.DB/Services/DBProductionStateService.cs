/*
 * Binds the generic database entity service to ProductionState and publishes it through
 * IProductionStateService, with no added members.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.DB.Repositories;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// The base gets the production-state repository together with the shared context and event store.
/// </summary>
public class DBProductionStateService(AppDbContext dbContext, IProductionStateRepository productionStateRepository,
	IEntityEventStore entityEventStore) : DBBaseEntityService<ProductionState>(dbContext, productionStateRepository, entityEventStore),
	IProductionStateService {
}
