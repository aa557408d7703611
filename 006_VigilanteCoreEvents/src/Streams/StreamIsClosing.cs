/*
 * Prism aggregator event with a Stream payload, typed the same as StreamClosed.
 */
using System.IO;

using Microsoft.Practices.Prism.Events;

namespace Vigilante.Core.Events.Streams
{
    public class StreamIsClosing : CompositePresentationEvent<Stream> { }
}
