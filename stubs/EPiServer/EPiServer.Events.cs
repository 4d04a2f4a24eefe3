/*
 * Stand-in for the CMS host, EPiServer.Events: event subscribers and the event context.
 */
namespace EPiServer.Events;

public interface IEventSubscriber<TEvent>
{
    Task HandleAsync(TEvent eventData, EventContext context, CancellationToken cancellationToken = default);
}

public class EventContext
{
    /// <summary>True for an event from another server; the stand-in raises local events only.</summary>
    public bool Broadcasted { get; init; }
}
