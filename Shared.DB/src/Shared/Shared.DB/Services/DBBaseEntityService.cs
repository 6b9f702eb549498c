/*
 * Generic service over an entity repository. Reads, lookups and ordered first/last/next/previous
 * navigation pass straight to the repository. This class adds page clamping for paging,
 * transaction handling for bulk writes, and entity events raised through the event store after
 * adds, updates, deletes and bulk saves. Subclasses share the database context to open their own
 * transactions and may override SyncManyAsync, AddAsync, UpdateAsync and SaveAsync.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Shared.Common;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Data.DbContexts;
using System.Collections.Generic;
using System;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Data.Common;

namespace Shared.DB.Services;

public class DBBaseEntityService<TEntity> where TEntity : BaseDbEntity
{
    /// <summary>
    /// In this class the context is used only to open, join, commit or roll back transactions; all
    /// data work goes through the repository.
    /// </summary>
    protected readonly AppDbContext _dbContext;
    protected readonly IBaseEntityRepository<TEntity> _repository;
    protected readonly IEntityEventStore _entityEventStore;

    public DBBaseEntityService(
        AppDbContext dbContext,
        IBaseEntityRepository<TEntity> repository,
        IEntityEventStore entityEventStore)
    {
        _dbContext = dbContext;
        _repository = repository;
        _entityEventStore = entityEventStore;
    }

    public async Task<TEntity?> FindByIdAsync(Guid id, string[]? includes = null)
    {
        return await _repository.FindByIdAsync(id, includes);
    }

    public async Task<List<TEntity>> GetByIdsAsync(IEnumerable<Guid> ids, string[]? includes = null)
    {
        return await _repository.GetByIdsAsync(ids, includes);
    }

    public async Task<List<TEntity>> GetUpdatedSinceAsync(DateTime dateTime, string[] includes = null, bool includeDeleted = false)
    {
        return await _repository.GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    }

    public async Task<List<TEntity>> GetAllAsync(string[]? includes = null, bool includeDeleted = false)
    {
        return await _repository.GetAllAsync(includes, includeDeleted);
    }

    public async Task<int> GetCountAsync(string? search = null)
    {
        return await _repository.GetCountAsync(search);
    }

    /// <summary>
    /// Counts matching items first, clamps the requested page to the range 1 to totalPages, then
    /// fetches that page. For example, 45 items at pageSize 10 give ceil(4.5) = 5 pages, so
    /// pageNumber -1 or 9 becomes 5 and pageNumber 0 becomes 1.
    /// </summary>
    public async Task<PaginatedResult<TEntity>> GetPaginatedAsync(
        int pageNumber,
        int pageSize,
        string? search = null,
        string[]? includes = null
    )
    {
        var totalItemCount = await _repository.GetCountAsync(search);
        var totalPages = (int)Math.Ceiling((double)totalItemCount / pageSize);
        // With no matching items the ceiling is 0, so one empty page is reported instead of zero
        // pages.
        if (totalPages <= 0)
        {
            totalPages = 1;
        }

        if (pageNumber == -1)
        {
            pageNumber = totalPages;
        }

        pageNumber = Math.Min(pageNumber, totalPages);
        if (pageNumber < 1)
        {
            pageNumber = 1;
        }

        var items = new List<TEntity>();
        try
        {

            items = await _repository.GetPaginatedAsync(
                    pageNumber,
                    pageSize,
                    search,
                    includes
            );
        }
        catch (Exception ex)
        {
            // The exception is written to the console and rethrown unchanged, so callers still see
            // the failure and receive no partial result.
            Console.WriteLine(ex);
            throw;
        }

        return new PaginatedResult<TEntity>
        {
            Items = items,
            TotalPages = totalPages,
            CurrentPage = pageNumber,
            PageSize = pageSize,
            TotalItems = totalItemCount
        };
    }

    /// <summary>
    /// Uses the same counting and clamping as GetPaginatedAsync; the order criteria reach only the
    /// item query, because the count depends on search alone.
    /// </summary>
    public async Task<PaginatedResult<TEntity>> GetPaginated2Async(
        int pageNumber,
        int pageSize,
        string? search = null,
        List<OrderCriterion<TEntity>>? orderCriteria = null,
        string[]? includes = null)
    {
        var totalItemCount = await _repository.GetCountAsync(search);
        var totalPages = (int)Math.Ceiling((double)totalItemCount / pageSize);
        if (totalPages <= 0)
        {
            totalPages = 1;
        }

        if (pageNumber == -1)
        {
            pageNumber = totalPages;
        }

        pageNumber = Math.Min(pageNumber, totalPages);
        if (pageNumber < 1)
        {
            pageNumber = 1;
        }

        var items = new List<TEntity>();
        try
        {

            items = await _repository.GetPaginated2Async(
                    pageNumber,
                    pageSize,
                    search,
                    orderCriteria,
                    includes);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            throw;
        }

        return new PaginatedResult<TEntity>
        {
            Items = items,
            TotalPages = totalPages,
            CurrentPage = pageNumber,
            PageSize = pageSize,
            TotalItems = totalItemCount
        };
    }

    public async Task<TEntity?> GetFirstAsync(
        List<OrderCriterion<TEntity>>? orderCriteria = null,
        string[]? includes = null)
    {
        return await _repository.GetFirstAsync(orderCriteria, includes);
    }

    public async Task<TEntity?> GetLastAsync(
        List<OrderCriterion<TEntity>>? orderCriteria = null,
        string[]? includes = null)
    {
        return await _repository.GetLastAsync(orderCriteria, includes);
    }

    public async Task<TEntity?> GetNextAsync(
        Guid currentId,
        List<OrderCriterion<TEntity>>? orderCriteria = null,
        string[]? includes = null)
    {
        return await _repository.GetNextAsync(currentId, orderCriteria, includes);
    }

    public async Task<TEntity?> GetPreviousAsync(
        Guid currentId,
        List<OrderCriterion<TEntity>>? orderCriteria = null,
        string[]? includes = null)
    {
        return await _repository.GetPreviousAsync(currentId, orderCriteria, includes);
    }

    /// <summary>
    /// Hands the whole list to the repository in one call and raises no entity events; this method
    /// commits only when it opened the transaction itself.
    /// </summary>
    public virtual async Task<List<TEntity>> SyncManyAsync(List<TEntity> entities)
    {
        // Allow participation in ambient transaction if one is already active.
        using var transaction = _dbContext.Database.CurrentTransaction == null
            ? await _dbContext.Database.BeginTransactionAsync()
            : null;

        try
        {
            var result = await _repository.SyncManyAsync(entities);
            if (transaction != null)
            {
                await transaction.CommitAsync();
            }
            return result;
        }
        catch
        {
            // When joined to an outer transaction, nothing is rolled back here; the rethrow leaves
            // that decision to the code that opened the outer transaction.
            if (transaction != null)
            {
                await transaction.RollbackAsync();
            }
            throw;
        }
    }

    /// <summary>
    /// The created event is raised only after the repository call returns, and it carries the
    /// passed entity rather than the returned one.
    /// </summary>
    public virtual async Task<TEntity?> AddAsync(TEntity entity)
    {
        var result = await _repository.AddAsync(entity);
        await _entityEventStore.Raise(new EntityCreatedEvent<TEntity>(entity));
        return result;
    }

    public virtual async Task<TEntity?> UpdateAsync(TEntity entity)
    {
        var result = await _repository.UpdateAsync(entity);
        await _entityEventStore.Raise(new EntityUpdatedEvent<TEntity>(entity));
        return result;
    }

    /// <summary>
    /// A null Id marks a new entity. Because AddAsync and UpdateAsync are virtual, subclass
    /// overrides also run through this method.
    /// </summary>
    public virtual async Task<TEntity?> SaveAsync(TEntity entity)
    {
        if (!entity.Id.HasValue)
        {
            return await AddAsync(entity);
        }
        else
        {
            return await UpdateAsync(entity);
        }
    }

    /// <summary>
    /// Unlike SyncManyAsync, this always begins its own transaction, and EF Core rejects a second
    /// transaction on the same context, so it must not run inside another transaction.
    /// </summary>
    public async Task<(int createdCount, int updatedCount)> SaveManyAsync(List<TEntity> entities)
    {
        using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {
            int createdCount = 0;
            int updatedCount = 0;
            // Entities are routed by Id as in SaveAsync but go straight to the repository, so no
            // per-entity events are raised and subclass AddAsync/UpdateAsync overrides are not
            // called.
            foreach (var entity in entities)
            {
                if (!entity.Id.HasValue)
                {
                    await _repository.AddAsync(entity);
                    createdCount++;
                }
                else
                {
                    await _repository.UpdateAsync(entity);
                    updatedCount++;
                }
            }
            await transaction.CommitAsync();
            // One summary event follows the commit, carrying the two counts and 0 deletions; if
            // the commit throws, no event is raised.
            await _entityEventStore.Raise(new EntitiesChangedEvent<TEntity>(createdCount, updatedCount, 0));
            return (createdCount, updatedCount);
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// The deleted event is raised whatever the repository returns, true or false.
    /// </summary>
    public async Task<bool> DeleteAsync(TEntity entity)
    {
        var result = await _repository.DeleteAsync(entity);
        await _entityEventStore.Raise(new EntityDeletedEvent<TEntity>(entity));
        return result;
    }
}
