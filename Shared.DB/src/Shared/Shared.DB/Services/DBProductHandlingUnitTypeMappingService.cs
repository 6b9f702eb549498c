/*
 * Lists product-to-handling-unit-type mappings on top of the shared base entity service, which
 * receives the same context, repository and event store. Queries go straight to the typed
 * repository, so filtering, includes and soft-deleted rows are all handled there.
 */
using Shared.DB.Interfaces;

using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events.Interfaces;

using Shared.Interfaces;


namespace Shared.DB.Services;

/// <summary>
/// Service class for managing ProductHandlingUnitTypeMapping entities.
/// </summary>
public class DBProductHandlingUnitTypeMappingService(
    AppDbContext dbContext,
    IProductHandlingUnitTypeMappingRepository repository,
    IEntityEventStore entityEventStore) : DBBaseEntityService<ProductHandlingUnitTypeMapping>(dbContext, repository, entityEventStore), IProductHandlingUnitTypeMappingService
{
    /// <summary>
    /// Held under its specific interface, which declares the filter-aware GetAllAsync used below.
    /// </summary>
    private readonly IProductHandlingUnitTypeMappingRepository _productHandlingUnitTypeMappingRepository = repository;

    /// <summary>
    /// Gets all ProductHandlingUnitTypeMapping entities asynchronously.
    /// </summary>
    public async Task<List<ProductHandlingUnitTypeMapping>> GetAllAsync(ProductHandlingUnitTypeMappingFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await _productHandlingUnitTypeMappingRepository.GetAllAsync(filter, includes, includeDeleted);
    }
}
