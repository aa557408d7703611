/*
 * Prism aggregator event whose payload is an untyped object.
 */
namespace Vigilante.Core.Events.WebView
{
    using Microsoft.Practices.Prism.Events;

    public class NotifyRegistrationViewLoaded : CompositePresentationEvent<object>
    { }
}
