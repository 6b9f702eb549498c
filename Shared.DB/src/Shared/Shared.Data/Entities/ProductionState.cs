/*
 * Production state entity with no members of its own.
 */
namespace Shared.Data.Entities;

public class ProductionState : BaseDbEntity
{
}
