/*
 * Pairs a sort key expression with a sort direction for entity queries.
 */
using System.Linq.Expressions;

namespace Shared.Data.Common;

public class OrderCriterion<TEntity>
{
    public required Expression<Func<TEntity, object>> KeySelector { get; init; }
    public bool Descending { get; init; }
}
