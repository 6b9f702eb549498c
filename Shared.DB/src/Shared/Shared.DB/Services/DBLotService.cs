/*
 * Persists lots and forwards filtered and change-since queries to the lot repository. SaveAsync
 * records whether the lot lacks an Id, runs _saveAsync, and then raises a created or updated
 * event. _saveAsync copies each loaded navigation's Id into its foreign key, validates the lot and
 * clears the navigations. It then adds or updates the lot inside a transaction that it opens only
 * when none is active.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Shared.Common;
using Shared.Common.Validators;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBLotService(
    AppDbContext dbContext,
    ILotRepository lotRepository,
    IEntityEventStore entityEventStore
) : DBBaseEntityService<Lot>(dbContext, lotRepository, entityEventStore), ILotService
{
    private readonly ILotRepository _lotRepository = lotRepository;
    /// <summary>
    /// A single validator instance serves every save made through this service.
    /// </summary>
    private readonly LotValidator _lotValidator = new();

    public async Task<List<Lot>> GetAllAsync(LotFilter? filter = null, string[]? includes = null)
    {
        return await _lotRepository.GetAllAsync(filter, includes);
    }

    public async Task<DateTime?> GetLastUpdatedAtAsync(LotFilter? filter = null, bool includeDeleted = false)
    {
        return await _lotRepository.GetLastUpdatedAtAsync(filter, includeDeleted);
    }

    public async Task<List<Lot>> GetUpdatedSinceAsync(DateTime dateTime, LotFilter? filter = null,
        string[]? includes = null, bool includeDeleted = false)
    {
        return await _lotRepository.GetUpdatedSinceAsync(dateTime, filter, includes, includeDeleted);
    }

    public override async Task<Lot> SaveAsync(Lot lot)
    {
        bool isNew = !lot.Id.HasValue;
        var result = await _saveAsync(lot);
        
        if (isNew)
            await _entityEventStore.Raise(new EntityCreatedEvent<Lot>(result));
        else
            await _entityEventStore.Raise(new EntityUpdatedEvent<Lot>(result));

        return result;
    }

    private async Task<Lot> _saveAsync(Lot lot)
    {
        // The Ids are copied before validation, so the validator checks the foreign keys as they
        // will be saved, while the navigations are still attached.
        if (lot.EggProductionSystem != null)
            lot.EggProductionSystemId = lot.EggProductionSystem.Id;

        if (lot.PackingCenterLocation != null)
            lot.PackingCenterLocationId = lot.PackingCenterLocation.Id;

        if (lot.LotType != null)
            lot.LotTypeId = lot.LotType.Id;

        if (lot.Product != null)
            lot.ProductId = lot.Product.Id;

        if (lot.Series != null)
            lot.SeriesId = lot.Series.Id;

        if (lot.TradeLot != null)
            lot.TradeLotId = lot.TradeLot.Id;

        // An invalid lot throws a plain Exception carrying the validator's Reason, before any
        // navigation is cleared or any transaction is opened.
        var validationResult = _lotValidator.Validate(lot);
        if (!validationResult.IsValid)
            throw new Exception("Lote inválido: " + validationResult.Reason);

        lot.EggProductionSystem = null; // Убираем связь, чтобы избежать циклических ссылок
        lot.PackingCenterLocation = null;
        lot.LotType = null;
        lot.Product = null;
        lot.Series = null;
        lot.TradeLot = null;

        using IDbContextTransaction? transaction = _dbContext.Database.CurrentTransaction == null
            ? await _dbContext.Database.BeginTransactionAsync()
            : null;

        // When an outer transaction exists, the write joins it, and commit or rollback is left to
        // the caller.
        try
        {
            if (!lot.Id.HasValue)
                lot = await _lotRepository.AddAsync(lot);
            else
                lot = await _lotRepository.UpdateAsync(lot);

            if (transaction is not null)
                await transaction.CommitAsync();

            return lot;
        }
        catch
        {
            // The exception is rethrown after any rollback, so SaveAsync raises no event for a
            // failed write.
            if (transaction is not null)
                await transaction.RollbackAsync();
            throw;
        }
    }
}
