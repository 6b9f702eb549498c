/*
 * Document filter with optional series id and document type id.
 */
namespace Shared.Data.Filters;

public class DocumentFilter
{
    public Guid? SeriesId { get; set; }
    public Guid? DocumentTypeId { get; set; }
}
