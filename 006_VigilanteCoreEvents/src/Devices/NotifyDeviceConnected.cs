/*
 * Prism aggregator event whose payload is typed only as object, so subscribers must cast it.
 */
namespace Vigilante.Core.Events.Devices
{
    using Microsoft.Practices.Prism.Events;

    public class NotifyDeviceConnected : CompositePresentationEvent<object>
    {
    }
}
