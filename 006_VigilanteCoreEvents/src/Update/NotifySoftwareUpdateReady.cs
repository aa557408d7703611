/*
 * Prism aggregator event with an object-typed payload.
 */
using Microsoft.Practices.Prism.Events;

namespace Vigilante.Core.Events.Update
{
    public class NotifySoftwareUpdateReady : CompositePresentationEvent<object> { }
}
