/*
 * Event for entity type T that carries only created, updated and deleted counts, fixed at
 * construction.
 */
namespace Shared.Events;

public class EntitiesChangedEvent<T>(int createdCount, int updatedCount, int deletedCount)
{
    public int CreatedCount { get; } = createdCount;
    public int UpdatedCount { get; } = updatedCount;
    public int DeletedCount { get; } = deletedCount;
}
