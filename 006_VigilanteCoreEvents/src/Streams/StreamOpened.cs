/*
 * Prism aggregator event whose payload is typed only as object.
 */
using Microsoft.Practices.Prism.Events;

namespace Vigilante.Core.Events.Streams
{
    public class StreamOpened : CompositePresentationEvent<object> { }
}
