/*
 * Prism aggregator event carrying a single bool payload.
 */
namespace Vigilante.Core.Events.Update
{
    using Microsoft.Practices.Prism.Events;

    public class NotifySoftwareUpdateComplete : CompositePresentationEvent<bool>
    {
    }
}
