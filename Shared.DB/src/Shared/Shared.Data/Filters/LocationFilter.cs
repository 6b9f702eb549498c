/*
 * Location filter with optional parent id and a nullable stock flag.
 */
namespace Shared.Data.Filters;

public class LocationFilter
{
    public Guid? ParentId { get; set; }
    public bool? HasStock { get; set; }
}
