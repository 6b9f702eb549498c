/*
 * Persists handling units and answers queries about them, passing filter, counter and change-since
 * lookups straight to the handling unit repository. SaveAsync calls _saveAsync, which turns
 * navigation properties into foreign-key Ids and writes inside a transaction. SaveAsync then
 * raises a created or updated entity event. The event is raised only after the write returns, so a
 * failed save raises nothing.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Shared.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBHandlingUnitService(
    AppDbContext dbContext,
    IHandlingUnitRepository handlingUnitRepository,
    IEntityEventStore entityEventStore
) : DBBaseEntityService<HandlingUnit>(dbContext, handlingUnitRepository, entityEventStore), IHandlingUnitService
{
    private readonly IHandlingUnitRepository _handlingUnitRepository = handlingUnitRepository;

    public async Task<HandlingUnit?> FindByLabelCodeAsync(string labelCode, string[]? includes = null)
    {
        return await _handlingUnitRepository.FindByLabelCodeAsync(labelCode, includes);
    }

    public async Task<List<HandlingUnit>> GetAllAsync(HandlingUnitFilter? filter = null, string[]? includes = null,
        bool includeDeleted = false)
    {
        return await _handlingUnitRepository.GetAllAsync(filter, includes, includeDeleted);
    }

    /// <summary>
    /// Returns whatever last counter value the repository reports for this series, location and
    /// date.
    /// </summary>
    public async Task<int> GetLastCounterAsync(Series series, Location location, DateTime date)
    {
        return await _handlingUnitRepository.GetLastCounterAsync(series, location, date);
    }

    public async Task<DateTime?> GetLastUpdatedAtAsync(HandlingUnitFilter? filter = null,
        bool includeDeleted = false)
    {
        return await _handlingUnitRepository.GetLastUpdatedAtAsync(filter, includeDeleted);
    }

    public async Task<List<HandlingUnit>> GetUpdatedSinceAsync(DateTime dateTime, HandlingUnitFilter? filter = null,
        string[]? includes = null, bool includeDeleted = false)
    {
        return await _handlingUnitRepository.GetUpdatedSinceAsync(dateTime, filter, includes, includeDeleted);
    }

    public override async Task<HandlingUnit> SaveAsync(HandlingUnit handlingUnit)
    {
        // Decided from the incoming unit before the save, so the choice of event does not depend
        // on what the repository returns.
        var isNew = !handlingUnit.Id.HasValue;
        var result = await _saveAsync(handlingUnit);
        if (isNew)
            await _entityEventStore.Raise(new EntityCreatedEvent<HandlingUnit>(result));
        else
            await _entityEventStore.Raise(new EntityUpdatedEvent<HandlingUnit>(result));

        return result;
    }

    private async Task<HandlingUnit> _saveAsync(HandlingUnit handlingUnit)
    {
        // Each loaded navigation's Id is copied into its foreign key first, so clearing the
        // navigations below keeps the link; a null navigation leaves any existing foreign key
        // untouched.
        if (handlingUnit.HandlingUnitType != null)
            handlingUnit.HandlingUnitTypeId = handlingUnit.HandlingUnitType.Id;

        if (handlingUnit.Series != null)
            handlingUnit.SeriesId = handlingUnit.Series.Id;

        if (handlingUnit.PackSpec != null)
            handlingUnit.PackSpecId = handlingUnit.PackSpec.Id;

        handlingUnit.HandlingUnitType = null; // Убираем связь, чтобы избежать циклических ссылок
        handlingUnit.Series = null;
        handlingUnit.PackSpec = null;

        using IDbContextTransaction? transaction = _dbContext.Database.CurrentTransaction == null
            ? await _dbContext.Database.BeginTransactionAsync()
            : null;

        // A transaction is opened only when none is active; inside a caller's transaction this
        // method neither commits nor rolls back, leaving that to the caller.
        try
        {
            // A missing Id selects insert and a present one selects update; the entity the
            // repository returns replaces the local reference.
            if (!handlingUnit.Id.HasValue)
                handlingUnit = await _handlingUnitRepository.AddAsync(handlingUnit);
            else
                handlingUnit = await _handlingUnitRepository.UpdateAsync(handlingUnit);

            if (transaction is not null)
                await transaction.CommitAsync();

            return handlingUnit;
        }
        catch
        {
            // Rollback applies only to a transaction opened here, and the exception is always
            // rethrown, so SaveAsync raises no event.
            if (transaction is not null)
                await transaction.RollbackAsync();
            throw;
        }
    }
}
