/*
 * Prism aggregator event whose payload is untyped object, unlike the Stream-typed closing events.
 */
using Microsoft.Practices.Prism.Events;

namespace Vigilante.Core.Events.Streams
{
    public class StreamIsOpening : CompositePresentationEvent<object> { }
}
