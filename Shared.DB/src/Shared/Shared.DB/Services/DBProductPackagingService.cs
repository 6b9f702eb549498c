/*
 * Provides database-backed service operations for ProductPackaging entities by specializing the
 * generic base entity service, adding no members of its own.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.DB.Repositories;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Forwards the injected context, packaging repository and event store unchanged to the base
/// constructor.
/// </summary>
public class DBProductPackagingService(AppDbContext dbContext, IProductPackagingRepository productPackagingRepository,
	IEntityEventStore entityEventStore) : DBBaseEntityService<ProductPackaging>(dbContext, productPackagingRepository, entityEventStore),
	IProductPackagingService {
}
