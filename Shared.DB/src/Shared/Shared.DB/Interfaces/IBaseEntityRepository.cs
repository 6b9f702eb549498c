/*
 * Shared contract that each repository interface here except IInventoryRepository extends, limited
 * to BaseDbEntity types. It covers id lookups, full and incremental reads, search and paging,
 * ordered navigation, and writes.
 */
using Shared.Data.Common;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IBaseEntityRepository<TEntity> where TEntity : BaseDbEntity
{
    Task<TEntity?> FindByIdAsync(Guid id, string[]? includes = null);
    Task<List<TEntity>> GetByIdsAsync(IEnumerable<Guid> ids, string[]? includes = null);
    Task<List<TEntity>> GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// Takes a plain DateTime, while GetLastUpdatedAt returns DateTime?, so the null case must be
    /// settled before an incremental read.
    /// </summary>
    Task<List<TEntity>> GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    Task<DateTime?> GetLastUpdatedAt();
    Task<int> GetCountAsync(string? search = null);
    Task<List<TEntity>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, string[]? includes = null);
    /// <summary>
    /// Like GetPaginatedAsync, but also takes ordering criteria of the same list type the
    /// navigation methods below accept.
    /// </summary>
    Task<List<TEntity>> GetPaginated2Async(int pageNumber, int pageSize, string? search = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity?> GetFirstAsync(List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity?> GetLastAsync(List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    /// <summary>
    /// Steps from the entity with currentId to its neighbour under the given ordering, while
    /// GetFirstAsync and GetLastAsync give the two ends.
    /// </summary>
    Task<TEntity?> GetNextAsync(Guid currentId, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity?> GetPreviousAsync(Guid currentId, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity> AddAsync(TEntity entity);
    Task<TEntity> UpdateAsync(TEntity entity);
    Task<TEntity> AddOrUpdateAsync(TEntity entity);
    Task<bool> DeleteAsync(TEntity entity);
    Task<TEntity> SyncAsync(TEntity entity);
    Task<List<TEntity>> SyncManyAsync(List<TEntity> entities);
    Task<List<TEntity>> SyncAllAsync(List<TEntity> entities);
}
