/*
 * Prism aggregator event whose payload is one string.
 */
namespace Vigilante.Core.Events.WebView
{
    using Microsoft.Practices.Prism.Events;

    public class RequestAttachJavaScriptToRegistration : CompositePresentationEvent<string>
    { }
}
