/*
 * Prism aggregator event that passes a single string payload to its subscribers.
 */
namespace Vigilante.Core.Events
{
    using Microsoft.Practices.Prism.Events;

    public class LoadingInfoEvent : CompositePresentationEvent<string> { }
}
