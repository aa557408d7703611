/*
 * Prism aggregator event whose payload is a single string.
 */
namespace Vigilante.Core.Events.Store
{
    using Microsoft.Practices.Prism.Events;

    public class RequestOpenStore : CompositePresentationEvent<string>
    {
    }
}
