/*
 * Generic repository over one entity set of the app context, and the base class of every DB
 * repository shown. Reads start from Query, which returns untracked rows with optional include
 * paths, with or without the context's query filters. Search, Order and Page then narrow, sort and
 * slice that query, in that order, for counting, paging, first and last, and next and previous
 * lookups. Inserts and updates go through WriteAsync, which saves a copy without navigations and
 * detaches it afterwards. DeleteAsync instead marks the row deleted with a direct UPDATE.
 * Subclasses set SearchFields in their constructors so that text search has something to match.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public abstract class DBBaseEntityRepository<TEntity> : IBaseEntityRepository<TEntity> where TEntity : BaseDbEntity
{
    protected readonly AppDbContext _dbContext;
    protected readonly DbSet<TEntity> _dbSet;

    /// <summary>
    /// These are the property selectors that Search matches against. They are typed as object, so
    /// value-type members arrive wrapped in a Convert node. While the array is empty, Search
    /// returns the query unchanged.
    /// </summary>
    protected virtual Expression<Func<TEntity, object>>[] SearchFields { get; init; } = [];

    protected DBBaseEntityRepository(AppDbContext dbContext)
    {
        _dbContext = dbContext;
        _dbSet = dbContext.Set<TEntity>();
    }

    /// <summary>A no-tracking query with the includes applied and, unless asked for, no deleted rows (the context's filter).</summary>
    protected IQueryable<TEntity> Query(string[]? includes = null, bool includeDeleted = false)
    {
        // Entities from AsNoTracking are not attached to the context, so changes to them reach the
        // database only through the write methods below.
        IQueryable<TEntity> query = _dbSet.AsQueryable().AsNoTracking();
        foreach (var include in includes ?? [])
        {
            query = query.Include(include);
        }
        // IgnoreQueryFilters removes all of the context's global filters for this entity, not only
        // the one that hides deleted rows.
        return includeDeleted ? query.IgnoreQueryFilters() : query;
    }

    protected IQueryable<TEntity> Search(IQueryable<TEntity> query, string? search)
    {
        // A null, empty or whitespace search, or no configured fields, leaves the query
        // unfiltered.
        if (string.IsNullOrWhiteSpace(search) || SearchFields.Length == 0)
        {
            return query;
        }

        // One shared parameter lets the bodies of all fields be joined into a single lambda.
        var parameter = Expression.Parameter(typeof(TEntity), "e");
        // The backslash is escaped first so the escapes added afterwards are not doubled. After
        // that, % and _ match literally. For example, the search 50%_a becomes the contains
        // pattern %50\%\_a%.
        var pattern = Expression.Constant($"%{search.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")}%");
        // This is the EF.Functions.Like overload with an explicit escape character, which matches
        // the escaping above.
        var like = typeof(DbFunctionsExtensions).GetMethod(nameof(DbFunctionsExtensions.Like), [typeof(DbFunctions), typeof(string), typeof(string), typeof(string)])!;
        Expression? any = null;
        foreach (var field in SearchFields)
        {
            // Each selector's own parameter is rebound to the shared one. Without this, the
            // combined lambda would refer to parameters it does not declare.
            var body = new ParameterReplacer(field.Parameters[0], parameter).Visit(field.Body);
            // Removes the boxing Convert nodes so the body has the member's real type, for example
            // a Guid? Id.
            while (body is UnaryExpression { NodeType: ExpressionType.Convert } convert)
            {
                body = convert.Operand;
            }
            // Nullable members are read through Value, so ToString below is looked up on the
            // underlying type.
            if (Nullable.GetUnderlyingType(body.Type) != null)
            {
                body = Expression.Property(body, "Value");
            }
            // Members that are not strings, such as Id, go through their parameterless ToString so
            // that LIKE gets a string operand.
            if (body.Type != typeof(string))
            {
                body = Expression.Call(body, body.Type.GetMethod(nameof(ToString), Type.EmptyTypes)!);
            }
            // Backslash is passed as the escape character, so the \% and \_ sequences built above
            // stay literal.
            var match = Expression.Call(like, Expression.Constant(EF.Functions), body, pattern, Expression.Constant("\\"));
            // The fields are ORed, so a row matches when any one field contains the text.
            any = any == null ? match : Expression.OrElse(any, match);
        }
        // any cannot be null here, because the early return guarantees at least one field.
        return query.Where(Expression.Lambda<Func<TEntity, bool>>(any!, parameter));
    }

    protected static IQueryable<TEntity> Order(IQueryable<TEntity> query, List<OrderCriterion<TEntity>>? orderCriteria, bool reverse = false)
    {
        IOrderedQueryable<TEntity>? ordered = null;
        foreach (var criterion in orderCriteria ?? [])
        {
            // The != flips a criterion's direction when reverse is set. For example, Descending
            // true with reverse true sorts ascending.
            var descending = criterion.Descending != reverse;
            ordered = ordered == null
                ? (descending ? query.OrderByDescending(criterion.KeySelector) : query.OrderBy(criterion.KeySelector))
                : (descending ? ordered.ThenByDescending(criterion.KeySelector) : ordered.ThenBy(criterion.KeySelector));
        }
        if (ordered == null)
        {
            // With no criteria, the order falls back to CreatedAt, reversed in the same way.
            ordered = reverse ? query.OrderByDescending(e => e.CreatedAt) : query.OrderBy(e => e.CreatedAt);
        }
        // Id as the final tie-breaker makes the order total. Rows with equal keys then keep one
        // fixed position for paging and for GetAdjacentAsync.
        return reverse ? ordered.ThenByDescending(e => e.Id) : ordered.ThenBy(e => e.Id);
    }

    /// <summary>The 1-based page of an ordered query.</summary>
    protected static IQueryable<TEntity> Page(IQueryable<TEntity> ordered, int pageNumber, int pageSize)
    {
        // Page numbers below 1 count as page 1. For example, page 3 with size 20 skips 40 rows and
        // takes 20.
        return ordered.Skip((Math.Max(pageNumber, 1) - 1) * pageSize).Take(pageSize);
    }

    public async Task<TEntity?> FindByIdAsync(Guid id, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(e => e.Id == id);
    }

    public async Task<List<TEntity>> GetByIdsAsync(IEnumerable<Guid> ids, string[]? includes = null)
    {
        // The Guids are cast to Guid? so the list's element type matches the nullable Id that
        // Contains compares against.
        var list = ids.Cast<Guid?>().ToList();
        return await Query(includes).Where(e => list.Contains(e.Id)).ToListAsync();
    }

    public async Task<List<TEntity>> GetAllAsync(string[]? includes = null, bool includeDeleted = false)
    {
        return await Query(includes, includeDeleted).ToListAsync();
    }

    public async Task<List<TEntity>> GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false)
    {
        // Only rows updated strictly after dateTime are returned, so passing an earlier
        // GetLastUpdatedAt result skips rows stamped at exactly that instant.
        return await Query(includes, includeDeleted).Where(e => e.UpdatedAt > dateTime).ToListAsync();
    }

    public async Task<DateTime?> GetLastUpdatedAt()
    {
        // Query filters are ignored, so soft-deleted rows count too, since DeleteAsync refreshes
        // their UpdatedAt. The nullable cast makes an empty set return null instead of throwing.
        return await _dbSet.AsNoTracking().IgnoreQueryFilters().MaxAsync(e => (DateTime?)e.UpdatedAt);
    }

    public async Task<int> GetCountAsync(string? search = null)
    {
        return await Search(Query(), search).CountAsync();
    }

    public async Task<List<TEntity>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, string[]? includes = null)
    {
        // Passing null criteria makes the pages follow CreatedAt and then Id.
        return await GetPaginated2Async(pageNumber, pageSize, search, null, includes);
    }

    public async Task<List<TEntity>> GetPaginated2Async(int pageNumber, int pageSize, string? search = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        // The steps run in order: search filters, Order sorts, and Page slices, so Skip and Take
        // act on the sorted rows.
        return await Page(Order(Search(Query(includes), search), orderCriteria), pageNumber, pageSize).ToListAsync();
    }

    public async Task<TEntity?> GetFirstAsync(List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        return await Order(Query(includes), orderCriteria).FirstOrDefaultAsync();
    }

    public async Task<TEntity?> GetLastAsync(List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        // Reversing the order and taking the first row yields the last one.
        return await Order(Query(includes), orderCriteria, reverse: true).FirstOrDefaultAsync();
    }

    public async Task<TEntity?> GetNextAsync(Guid currentId, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        // Includes are left out of the id scan; GetAdjacentAsync applies them only when it loads
        // the row it found.
        return await GetAdjacentAsync(Query(), currentId, orderCriteria, includes, reverse: false);
    }

    public async Task<TEntity?> GetPreviousAsync(Guid currentId, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        return await GetAdjacentAsync(Query(), currentId, orderCriteria, includes, reverse: true);
    }

    /// <summary>The row after (or, reversed, before) the given one in the order of <paramref name="query"/>.</summary>
    protected async Task<TEntity?> GetAdjacentAsync(IQueryable<TEntity> query, Guid currentId, List<OrderCriterion<TEntity>>? orderCriteria, string[]? includes, bool reverse)
    {
        // Reads every id of the ordered query into a list. With reverse, the list is reversed,
        // which turns next into previous.
        var ids = await Order(query, orderCriteria, reverse).Select(e => e.Id).ToListAsync();
        var index = ids.IndexOf(currentId);
        // An unknown id, or one at the final position, gives null. For example, with ids A, B, C
        // and current B, the result is C, or A when reversed; with current C it is null.
        if (index < 0 || index + 1 >= ids.Count)
        {
            return null;
        }
        // The neighbour is reloaded by id through Query so it comes back with the requested
        // includes.
        return await FindByIdAsync(ids[index + 1]!.Value, includes);
    }

    public async Task<TEntity> AddAsync(TEntity entity)
    {
        // An Id the caller supplies is kept; only a null Id gets a new Guid.
        entity.Id ??= Guid.NewGuid();
        // On insert, both timestamps get the same UTC instant.
        entity.CreatedAt = entity.UpdatedAt = DateTime.UtcNow;
        await WriteAsync(entity, EntityState.Added);
        return entity;
    }

    public async Task<TEntity> UpdateAsync(TEntity entity)
    {
        entity.UpdatedAt = DateTime.UtcNow;
        await WriteAsync(entity, EntityState.Modified);
        return entity;
    }

    public async Task<TEntity> AddOrUpdateAsync(TEntity entity)
    {
        // ExistsAsync also sees soft-deleted rows, so an entity whose Id matches one is updated
        // rather than inserted again.
        return await ExistsAsync(entity) ? await UpdateAsync(entity) : await AddAsync(entity);
    }

    public async Task<bool> DeleteAsync(TEntity entity)
    {
        // The flag and timestamp are also set on the caller's object, so it matches what is
        // written.
        entity.IsDeleted = true;
        entity.UpdatedAt = DateTime.UtcNow;
        var updatedAt = entity.UpdatedAt;
        // A single UPDATE runs directly, bypassing the change tracker and SaveChanges. The local
        // variable makes the row get the same instant as the object.
        var count = await _dbSet.Where(e => e.Id == entity.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.IsDeleted, true).SetProperty(e => e.UpdatedAt, updatedAt));
        // Returns false when no row matched the Id.
        return count > 0;
    }

    public async Task<TEntity> SyncAsync(TEntity entity)
    {
        // Unlike AddAsync and UpdateAsync, this writes Id and timestamps as given, so a row copied
        // from elsewhere keeps its stamps.
        await WriteAsync(entity, await ExistsAsync(entity) ? EntityState.Modified : EntityState.Added);
        return entity;
    }

    public async Task<List<TEntity>> SyncManyAsync(List<TEntity> entities)
    {
        foreach (var entity in entities)
        {
            // Each entity is saved in its own SaveChanges call, one after another.
            await SyncAsync(entity);
        }
        return entities;
    }

    public async Task<List<TEntity>> SyncAllAsync(List<TEntity> entities)
    {
        await SyncManyAsync(entities);
        var ids = entities.Select(e => e.Id).ToList();
        // Every row that Query still shows and whose Id is not in the list is soft-deleted. For
        // example, with stored A, B, C and incoming A, D, A is updated, D is inserted, and B and C
        // are deleted.
        foreach (var missing in await Query().Where(e => !ids.Contains(e.Id)).ToListAsync())
        {
            await DeleteAsync(missing);
        }
        return entities;
    }

    private async Task<bool> ExistsAsync(TEntity entity)
    {
        // A null Id means the entity is new. Otherwise the check also finds soft-deleted rows.
        return entity.Id.HasValue && await _dbSet.AsNoTracking().IgnoreQueryFilters().AnyAsync(e => e.Id == entity.Id);
    }

    /// <summary>
    /// Writes the entity's own columns only: a copy without navigations is saved, so no related
    /// object is inserted or updated, and an instance the context already tracks takes the values.
    /// </summary>
    private async Task WriteAsync(TEntity entity, EntityState state)
    {
        // ToObject builds a new instance from the property values only, so the copy carries no
        // navigations.
        var copy = (TEntity)_dbContext.Entry(entity).CurrentValues.ToObject();
        // The shared context may already track an instance with this Id. Attaching a second one
        // would clash, so the tracked instance takes the copy's values instead.
        var tracked = _dbContext.ChangeTracker.Entries<TEntity>().FirstOrDefault(e => e.Entity.Id == entity.Id);
        var entry = tracked ?? _dbContext.Entry(copy);
        if (tracked != null)
        {
            tracked.CurrentValues.SetValues(copy);
        }
        entry.State = state;
        try
        {
            // SaveChangesAsync saves every pending change in the context, not only this entry.
            await _dbContext.SaveChangesAsync();
            // Copies the values as saved back into the caller's object.
            _dbContext.Entry(entity).CurrentValues.SetValues(entry.CurrentValues);
        }
        finally
        {
            // Detaching also runs on failure, so a failed write does not stay queued for the next
            // SaveChanges. An instance that was already tracked is detached as well.
            entry.State = EntityState.Detached;
        }
    }

    /// <summary>
    /// Replaces one lambda parameter with another throughout an expression tree, so Search can
    /// merge the selectors.
    /// </summary>
    private sealed class ParameterReplacer(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
    }
}
