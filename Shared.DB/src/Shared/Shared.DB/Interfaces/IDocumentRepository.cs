/*
 * Document repository whose extra queries are scoped by document type and series, with incremental
 * reads scoped by series and destination location.
 */
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface IDocumentRepository : IBaseEntityRepository<Document>
{
    /// <summary>
    /// Search comes first here, then the DocumentFilter, unlike the base GetAllAsync, whose first
    /// parameter is includes.
    /// </summary>
    Task<List<Document>> GetAllAsync(string? search = null, DocumentFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<int> GetCountAsync(DocumentFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// Requires both a type and a series and returns a plain int for that pair.
    /// </summary>
    Task<int> GetMaxNumberAsync(Guid documentTypeId, Guid seriesId);
    /// <summary>
    /// Type and series are nullable here, unlike in GetMaxNumberAsync and the navigation overloads
    /// below.
    /// </summary>
    Task<int> GetCountOfTypeAndSeriesAsync(Guid? documentTypeId, Guid? seriesId, string? search = null);
    Task<List<Document>> GetPaginatedOfTypeAndSeriesAsync(Guid? documentTypeId, Guid? seriesId, int pageNumber, int pageSize, string? search = null, string[]? includes = null);
    Task<DateTime?> GetLastDateAsync(Guid? documentTypeId, Guid? seriesId);
    Task<DateTime?> GetLastUpdatedAtAsync(Guid? seriesId = null, Guid? destinationLocationId = null, bool includeDeleted = false);
    /// <summary>
    /// seriesId has no default and must be passed, with null allowed; GetLastUpdatedAtAsync returns
    /// DateTime?, while this takes a plain DateTime.
    /// </summary>
    Task<List<Document>> GetUpdatedSinceAsync(DateTime dateTime, Guid? seriesId, Guid? destinationLocationId = null, string[]? includes = null, bool includeDeleted = false);
    Task<Document?> FindByBarcodeAsync(string barcode, string[]? includes = null);
    Task<Document?> FindByRelatedDocumentIdAsync(Guid id, string[]? includes = null);
    /// <summary>
    /// These four navigation overloads require a document type and a series ahead of the base
    /// parameters.
    /// </summary>
    Task<Document?> GetFirstAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null);
    Task<Document?> GetLastAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null);
    Task<Document?> GetNextAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null);
    Task<Document?> GetPreviousAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null);
}
