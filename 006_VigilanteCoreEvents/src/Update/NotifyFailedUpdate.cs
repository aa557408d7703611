/*
 * Prism aggregator event with one string payload for subscribers.
 */
namespace Vigilante.Core.Events.Update
{
    using Microsoft.Practices.Prism.Events;

    public class NotifyFailedUpdate : CompositePresentationEvent<string>
    { }
}
