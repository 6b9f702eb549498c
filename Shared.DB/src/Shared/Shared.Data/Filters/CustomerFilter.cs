/*
 * Customer filter type with no properties, so it carries no criteria.
 */
namespace Shared.Data.Filters;

public class CustomerFilter
{
}
