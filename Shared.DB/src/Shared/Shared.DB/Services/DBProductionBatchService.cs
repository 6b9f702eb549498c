/*
 * Saves production batches with a validation step and a transactional write, building on the
 * shared base entity service. SaveAsync hands off to a private routine. That routine copies the
 * ids of any loaded related entities into their foreign-key fields, validates the batch, clears
 * those navigations, and then inserts or updates it through the repository. A transaction is
 * opened only when the context has none, so an outer caller's transaction keeps control of commit
 * and rollback.
 */
using Microsoft.EntityFrameworkCore.Storage;

using Shared.Common.Validators;
using Shared.DB.Interfaces;

using Shared.Data.DbContexts;
using Shared.Data.Entities;

using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Service class for managing ProductionBatch entities.
/// </summary>
public class DBProductionBatchService(AppDbContext dbContext,
    IEntityEventStore entityEventStore,
    IProductionBatchRepository productionBatchRepository) : DBBaseEntityService<ProductionBatch>(dbContext, productionBatchRepository, entityEventStore), IProductionBatchService
{
    private readonly IProductionBatchRepository _productionBatchRepository = productionBatchRepository;
    private readonly ProductionBatchValidator _productionBatchValidator = new();

    public override async Task<ProductionBatch> SaveAsync(ProductionBatch productionBatch)
    {
        return await _saveAsync(productionBatch);
    }

    /// <summary>
    /// Saves a ProductionBatch entity (insert or update).
    /// </summary>
    async Task<ProductionBatch> _saveAsync(ProductionBatch productionBatch)
    {
        // Copying the ids first lets a caller set only the navigation object, and the foreign key
        // is then filled in before validation checks it.
        if (productionBatch.EggProductionSystem != null)
        {
            productionBatch.EggProductionSystemId = productionBatch.EggProductionSystem.Id;
        }

        if (productionBatch.PackingCenterLocation != null)
        {
            productionBatch.PackingCenterLocationId = productionBatch.PackingCenterLocation.Id;
        }

        if (productionBatch.Series != null)
        {
            productionBatch.SeriesId = productionBatch.Series.Id;
        }

        // An invalid batch throws before any transaction starts, so nothing is written.
        var validation = _productionBatchValidator.Validate(productionBatch);
        if (!validation.IsValid)
            throw new Exception("Lote de produção inválido: " + validation.Reason);

        // Detach navigation properties to prevent unintended changes
        productionBatch.EggProductionSystem = null;
        productionBatch.PackingCenterLocation = null;
        productionBatch.Series = null;

        // This is null when a transaction is already active, so the using disposes nothing and the
        // outer owner decides commit or rollback.
        using var transaction = _dbContext.Database.CurrentTransaction == null
            ? await _dbContext.Database.BeginTransactionAsync()
            : null;
        
        try
        {
            // A null Id marks a new batch to insert, and any other value leads to an update.
            if (!productionBatch.Id.HasValue)
            {
                productionBatch = await _productionBatchRepository.AddAsync(productionBatch);
            }
            else
            {
                productionBatch = await _productionBatchRepository.UpdateAsync(productionBatch);
            }

            if (transaction != null)
                await transaction.CommitAsync();
            return productionBatch;
        }
        catch
        {
            if (transaction != null)
                await transaction.RollbackAsync();
            throw;
        }
    }
}
