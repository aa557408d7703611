/*
 * Prism aggregator event carrying a System.IO.Stream instance as its payload.
 */
using System.IO;

using Microsoft.Practices.Prism.Events;

namespace Vigilante.Core.Events.Streams
{
    public class StreamClosed : CompositePresentationEvent<Stream> { }
}
