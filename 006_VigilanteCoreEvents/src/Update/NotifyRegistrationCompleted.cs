/*
 * Prism aggregator event with no data, using the empty Ignore class as its payload.
 */
namespace Vigilante.Core.Events.Update
{
    using Microsoft.Practices.Prism.Events;

    public class NotifyRegistrationCompleted : CompositePresentationEvent<Ignore>
    {
    }
}
