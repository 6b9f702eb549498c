namespace Shared.Data.Filters;

/// <summary>
/// Product filter with optional status, production system and grade ids, and a nullable list of
/// product type ids.
/// </summary>
public class ProductFilter
{
    public Guid? ActivityStatusId { get; set; }
    public List<Guid>? ProductTypeIds { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public Guid? EggGradeId { get; set; }
}
