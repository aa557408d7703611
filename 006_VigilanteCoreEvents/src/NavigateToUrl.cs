/*
 * Prism aggregator event whose only data is one string handed to subscribers.
 */
namespace Vigilante.Core.Events
{
    using Microsoft.Practices.Prism.Events;

    public class NavigateToUrl : CompositePresentationEvent<string> {
    }
}
