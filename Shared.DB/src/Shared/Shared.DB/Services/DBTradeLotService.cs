/*
 * Saves trade lots inside a transaction and raises a created or updated event; FindByCodeAsync
 * passes straight through to the trade lot repository.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBTradeLotService : DBBaseEntityService<TradeLot>, ITradeLotService
{
    private readonly ITradeLotRepository _tradeLotRepository;

    public DBTradeLotService(AppDbContext dbContext, ITradeLotRepository tradeLotRepository, IEntityEventStore entityEventStore) : base(dbContext, tradeLotRepository, entityEventStore)
    {
        _tradeLotRepository = tradeLotRepository;
    }

    public async Task<TradeLot> FindByCodeAsync(string code, string[] includes = null)
    {
        return await _tradeLotRepository.FindByCodeAsync(code, includes);
    }

    public override async Task<TradeLot> SaveAsync(TradeLot tradeLot)
    {
        // Newness is read from the Id before saving, using the same test that _saveAsync uses to
        // choose insert or update, so the event matches the branch taken; the event is raised only
        // after the commit.
        var isNew = !tradeLot.Id.HasValue;
        var saved = await _saveAsync(tradeLot);
        if (isNew)
            await _entityEventStore.Raise(new EntityCreatedEvent<TradeLot>(saved));
        else
            await _entityEventStore.Raise(new EntityUpdatedEvent<TradeLot>(saved));
        return saved;
    }

    private async Task<TradeLot> _saveAsync(TradeLot tradeLot)
    {
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();

        try
        {
            if (!tradeLot.Id.HasValue)
            {
                tradeLot = await _tradeLotRepository.AddAsync(tradeLot);
            }
            else
            {
                tradeLot = await _tradeLotRepository.UpdateAsync(tradeLot);
            }

            await transaction.CommitAsync();
            return tradeLot;
        }
        catch
        {
            // A failure rolls back and rethrows, so SaveAsync raises no event.
            await transaction.RollbackAsync();
            throw;
        }
    }
}
