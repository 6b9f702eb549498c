/*
 * Records each raised event in an in-memory list, in the order raised. Events returns a snapshot
 * copy taken under the same lock that Raise uses, so later raises do not change a list already
 * read.
 */
using Shared.Events.Interfaces;

namespace Shared.Events;

public class InMemoryEntityEventStore : IEntityEventStore
{
    private readonly List<object> _events = [];

    public IReadOnlyList<object> Events
    {
        get { lock (_events) { return _events.ToList(); } }
    }

    public Task Raise<TEvent>(TEvent entityEvent) where TEvent : class
    {
        lock (_events)
        {
            _events.Add(entityEvent);
        }
        return Task.CompletedTask;
    }
}
