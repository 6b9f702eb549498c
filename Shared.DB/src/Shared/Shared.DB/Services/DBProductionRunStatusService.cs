/*
 * Provides the ProductionRunStatus entity service by closing the generic base service over that
 * type and exposing it through IProductionRunStatusService.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.DB.Repositories;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// The body is empty, so the behaviour comes from the base, which receives the status-specific
/// repository.
/// </summary>
public class DBProductionRunStatusService(AppDbContext dbContext, IProductionRunStatusRepository productionRunStatusRepository,
	IEntityEventStore entityEventStore) : DBBaseEntityService<ProductionRunStatus>(dbContext, productionRunStatusRepository, entityEventStore),
	IProductionRunStatusService {
}
