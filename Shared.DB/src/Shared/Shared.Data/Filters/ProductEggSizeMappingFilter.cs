namespace Shared.Data.Filters;

/// <summary>
/// Selects mappings by product. The product id can be left null.
/// </summary>
public class ProductEggSizeMappingFilter
{
    public Guid? ProductId { get; set; }
}
