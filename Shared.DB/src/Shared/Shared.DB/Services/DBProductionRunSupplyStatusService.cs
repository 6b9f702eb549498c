/*
 * Specializes the generic database entity service for ProductionRunSupplyStatus, so callers can
 * reach it through the IProductionRunSupplyStatusService interface.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.DB.Repositories;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// The primary-constructor parameters pass straight to the base, pairing it with the supply-status
/// repository and the shared event store.
/// </summary>
public class DBProductionRunSupplyStatusService(AppDbContext dbContext, IProductionRunSupplyStatusRepository productionRunSupplyStatusRepository,
	IEntityEventStore entityEventStore) : DBBaseEntityService<ProductionRunSupplyStatus>(dbContext, productionRunSupplyStatusRepository, entityEventStore),
	IProductionRunSupplyStatusService {
}
