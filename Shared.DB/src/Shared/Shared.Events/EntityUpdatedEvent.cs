/*
 * Event that wraps one updated entity of type T, which may be null.
 */
namespace Shared.Events;

public class EntityUpdatedEvent<T>(T? entity)
{
    public T? Entity { get; } = entity;
}
