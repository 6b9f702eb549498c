/*
 * Contract for raising an entity event object of any class type.
 */
namespace Shared.Events.Interfaces;

public interface IEntityEventStore
{
    Task Raise<TEvent>(TEvent entityEvent) where TEvent : class;
}
