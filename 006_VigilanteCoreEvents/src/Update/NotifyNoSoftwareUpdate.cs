/*
 * Prism aggregator event with an untyped object payload.
 */
namespace Vigilante.Core.Events.Update
{
    using Microsoft.Practices.Prism.Events;

    public class NotifyNoSoftwareUpdate : CompositePresentationEvent<object> { }
}
