/*
 * Prism aggregator event with a string payload that subscribers receive when it is published.
 */
namespace Vigilante.Core.Events
{
    using Microsoft.Practices.Prism.Events;

    public class PublishOutputEvent : CompositePresentationEvent<string> { }
}
