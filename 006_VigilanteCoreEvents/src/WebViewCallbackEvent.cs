/*
 * Prism aggregator event whose payload is a WebViewParameters holding a URL, modal flag and
 * callback.
 */
namespace Vigilante.Core.Events
{
    using Microsoft.Practices.Prism.Events;

    using Vigilante.Core;

    public class WebViewCallbackEvent : CompositePresentationEvent<WebViewParameters>
    { }

}
