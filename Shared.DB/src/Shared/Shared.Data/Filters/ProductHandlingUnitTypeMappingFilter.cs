/*
 * Query criteria for ProductHandlingUnitTypeMapping lists, with an optional ProductId.
 */
namespace Shared.Data.Filters;

public class ProductHandlingUnitTypeMappingFilter
{
    public Guid? ProductId { get; set; }
}
