/*
 * Criteria type for the supplier list and page reads of ISupplierService.
 */
namespace Shared.Data.Filters;

public class SupplierFilter
{
}
