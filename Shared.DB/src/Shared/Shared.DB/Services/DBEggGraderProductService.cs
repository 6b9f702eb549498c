/*
 * Stores EggGraderProduct entities and lists those belonging to one egg grader. Add and update
 * both run through _saveAsync, which wraps a single repository insert or update in a transaction
 * and commits it; AddAsync then raises a created event and UpdateAsync an updated event, each
 * carrying the entity the repository returned.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

using Events;
using Microsoft.EntityFrameworkCore.Storage;

public class DBEggGraderProductService : DBBaseEntityService<EggGraderProduct>, IEggGraderProductService
{
    private readonly IEggGraderProductRepository _eggGraderProductRepository;

    public DBEggGraderProductService(AppDbContext dbContext, IEggGraderProductRepository eggGraderProductRepository, IEntityEventStore entityEventStore) : base(dbContext, eggGraderProductRepository, entityEventStore)
    {
        _eggGraderProductRepository = eggGraderProductRepository;
    }

    #region Metoda

    /// <summary>
    /// Filtering by grader id and any include paths is left to the repository.
    /// </summary>
    public async Task<List<EggGraderProduct>> GetByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null)
    {
        return await _eggGraderProductRepository.GetByEggGraderIdAsync(eggGraderId, includes);
    }

    #endregion

    #region Editace

    public override async Task<EggGraderProduct> AddAsync(EggGraderProduct eggGraderProduct)
    {
        EggGraderProduct result = await _saveAsync(eggGraderProduct);

        await _entityEventStore.Raise(new EntityCreatedEvent<EggGraderProduct>(result));

        return result;
    }

    public override async Task<EggGraderProduct> UpdateAsync(EggGraderProduct eggGraderProduct)
    {
        EggGraderProduct result = await _saveAsync(eggGraderProduct);

        await _entityEventStore.Raise(new EntityUpdatedEvent<EggGraderProduct>(result));

        return result;
    }

    private async Task<EggGraderProduct> _saveAsync(EggGraderProduct eggGraderProduct)
    {
        using var transaction = await _dbContext.Database.BeginTransactionAsync();

        try
        {
            // An unset Id sends the product to the repository's insert and a set Id to its update;
            // the returned instance replaces the local one.
            if(eggGraderProduct.Id == null)
            {
                eggGraderProduct = await _eggGraderProductRepository.AddAsync(eggGraderProduct);
            }
            else
            {
                eggGraderProduct = await _eggGraderProductRepository.UpdateAsync(eggGraderProduct);
            }

            // commit do DB
            await transaction.CommitAsync();

            return eggGraderProduct;
        }
        catch
        {
            // Undoes the open transaction before rethrowing, so no event is raised and the
            // exception reaches the caller unchanged.
            await transaction.RollbackAsync();
            throw;
        }
    }

    #endregion

}
