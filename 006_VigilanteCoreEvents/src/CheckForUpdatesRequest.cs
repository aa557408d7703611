/*
 * Prism aggregator event that carries no data; its payload type is the empty Ignore class.
 */
using Microsoft.Practices.Prism.Events;

namespace Vigilante.Core.Events
{
    public class CheckForUpdatesRequest : CompositePresentationEvent<Ignore> { }
}
