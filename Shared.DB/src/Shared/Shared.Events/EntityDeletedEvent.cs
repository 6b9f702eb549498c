/*
 * Event that wraps one deleted entity of type T, which may be null.
 */
namespace Shared.Events;

public class EntityDeletedEvent<T>(T? entity)
{
    public T? Entity { get; } = entity;
}
