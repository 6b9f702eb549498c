/*
 * Event that wraps one created entity of type T, which may be null.
 */
namespace Shared.Events;

public class EntityCreatedEvent<T>(T? entity)
{
    public T? Entity { get; } = entity;
}
