/*
 * Document repository that adds scoping by document type, series and destination location to the
 * base reads. Most methods start from one of three query builders: OfFilter on a DocumentFilter,
 * or OfTypeAndSeries and OfSeriesAndDestination on nullable ids, where a null id means no
 * restriction. They then reuse the base Search, Order, Page and GetAdjacentAsync. Navigation among
 * documents of one type and series defaults to Date and then Number. The repository also returns
 * the highest number in a series, lookups by barcode or origin document, and update-since queries.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBDocumentRepository : DBBaseEntityRepository<Document>, IDocumentRepository
{
    public DBDocumentRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Barcode];
    }

    public async Task<List<Document>> GetAllAsync(string? search = null, DocumentFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        // Search and the filter both only add Where clauses, so applying search first does not
        // change the result.
        return await OfFilter(Search(Query(includes, includeDeleted), search), filter).ToListAsync();
    }

    public async Task<int> GetCountAsync(DocumentFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        // Counts with the filter but without any search text, unlike GetCountOfTypeAndSeriesAsync.
        return await OfFilter(Query(includes, includeDeleted), filter).CountAsync();
    }

    public async Task<int> GetMaxNumberAsync(Guid documentTypeId, Guid seriesId)
    {
        // Reads the set directly instead of through Query, but the context's filters still apply
        // because IgnoreQueryFilters is not called. The nullable Max turns an empty series into 0;
        // for example, numbers 1 to 7 give 7.
        return await _dbSet.AsNoTracking()
            .Where(d => d.DocumentTypeId == documentTypeId && d.SeriesId == seriesId)
            .MaxAsync(d => (int?)d.Number) ?? 0;
    }

    public async Task<int> GetCountOfTypeAndSeriesAsync(Guid? documentTypeId, Guid? seriesId, string? search = null)
    {
        // A null type or series widens the count to all of them, with the same search as the paged
        // list.
        return await Search(OfTypeAndSeries(documentTypeId, seriesId), search).CountAsync();
    }

    public async Task<List<Document>> GetPaginatedOfTypeAndSeriesAsync(Guid? documentTypeId, Guid? seriesId, int pageNumber, int pageSize, string? search = null, string[]? includes = null)
    {
        // Sorted directly by Date and then Number rather than through Order, then sliced with the
        // base Page.
        var ordered = Search(OfTypeAndSeries(documentTypeId, seriesId, includes), search).OrderBy(d => d.Date).ThenBy(d => d.Number);
        return await Page(ordered, pageNumber, pageSize).ToListAsync();
    }

    public async Task<DateTime?> GetLastDateAsync(Guid? documentTypeId, Guid? seriesId)
    {
        // The latest Date in the scope, or null when it holds no documents.
        return await OfTypeAndSeries(documentTypeId, seriesId).MaxAsync(d => (DateTime?)d.Date);
    }

    public async Task<DateTime?> GetLastUpdatedAtAsync(Guid? seriesId = null, Guid? destinationLocationId = null, bool includeDeleted = false)
    {
        // A maximum needs no include paths, so null is passed.
        return await OfSeriesAndDestination(seriesId, destinationLocationId, null, includeDeleted).MaxAsync(d => (DateTime?)d.UpdatedAt);
    }

    public async Task<List<Document>> GetUpdatedSinceAsync(DateTime dateTime, Guid? seriesId, Guid? destinationLocationId = null, string[]? includes = null, bool includeDeleted = false)
    {
        // Returns documents updated strictly after dateTime, limited to the series and, when
        // given, the destination location.
        return await OfSeriesAndDestination(seriesId, destinationLocationId, includes, includeDeleted).Where(d => d.UpdatedAt > dateTime).ToListAsync();
    }

    public async Task<Document?> FindByBarcodeAsync(string barcode, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(e => e.Barcode == barcode);
    }

    public async Task<Document?> FindByRelatedDocumentIdAsync(Guid id, string[]? includes = null)
    {
        // Matches a document with any line whose origin line belongs to the given document id;
        // only the first match is returned.
        return await Query(includes).FirstOrDefaultAsync(d => d.DocumentLines!.Any(
            dl => dl.OriginDocumentLine != null && dl.OriginDocumentLine.DocumentId == id));
    }

    public async Task<Document?> GetFirstAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
    {
        // Null criteria fall back to Date and then Number, and Order still appends Id as the final
        // tie-breaker.
        return await Order(OfTypeAndSeries(documentTypeId, seriesId, includes), orderCriteria ?? DateAndNumber).FirstOrDefaultAsync();
    }

    public async Task<Document?> GetLastAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
    {
        return await Order(OfTypeAndSeries(documentTypeId, seriesId, includes), orderCriteria ?? DateAndNumber, reverse: true).FirstOrDefaultAsync();
    }

    public async Task<Document?> GetNextAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
    {
        // The neighbour is searched only among documents of the same type and series. This scoped
        // query has no includes, because GetAdjacentAsync applies them when it reloads the
        // neighbour.
        return await GetAdjacentAsync(OfTypeAndSeries(documentTypeId, seriesId), currentId, orderCriteria ?? DateAndNumber, includes, reverse: false);
    }

    public async Task<Document?> GetPreviousAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
    {
        return await GetAdjacentAsync(OfTypeAndSeries(documentTypeId, seriesId), currentId, orderCriteria ?? DateAndNumber, includes, reverse: true);
    }

    /// <summary>
    /// The default order for first, last, next and previous within one type and series.
    /// </summary>
    private static readonly List<OrderCriterion<Document>> DateAndNumber =
    [
        new() { KeySelector = d => d.Date },
        new() { KeySelector = d => d.Number }
    ];

    private static IQueryable<Document> OfFilter(IQueryable<Document> query, DocumentFilter? filter)
    {
        // A null filter, or a null field on it, skips that condition.
        if (filter?.SeriesId != null) query = query.Where(d => d.SeriesId == filter.SeriesId);
        if (filter?.DocumentTypeId != null) query = query.Where(d => d.DocumentTypeId == filter.DocumentTypeId);
        return query;
    }

    private IQueryable<Document> OfTypeAndSeries(Guid? documentTypeId, Guid? seriesId, string[]? includes = null)
    {
        var query = Query(includes);
        // Each null id leaves that dimension open. For example, a type with no series spans every
        // series.
        if (documentTypeId != null) query = query.Where(d => d.DocumentTypeId == documentTypeId);
        if (seriesId != null) query = query.Where(d => d.SeriesId == seriesId);
        return query;
    }

    private IQueryable<Document> OfSeriesAndDestination(Guid? seriesId, Guid? destinationLocationId, string[]? includes, bool includeDeleted)
    {
        // includeDeleted is passed to Query, so callers can also get soft-deleted documents and
        // their UpdatedAt.
        var query = Query(includes, includeDeleted);
        if (seriesId != null) query = query.Where(d => d.SeriesId == seriesId);
        if (destinationLocationId != null) query = query.Where(d => d.DestinationLocationId == destinationLocationId);
        return query;
    }
}
