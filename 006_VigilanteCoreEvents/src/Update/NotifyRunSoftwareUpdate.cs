/*
 * Prism aggregator event whose payload is typed as object.
 */
using Microsoft.Practices.Prism.Events;

namespace Vigilante.Core.Events.Update
{
    public class NotifyRunSoftwareUpdate : CompositePresentationEvent<object> { }
}
