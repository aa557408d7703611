/*
 * Prism aggregator event carrying one string as its payload.
 */
namespace Vigilante.Core.Events.WebView
{
    using Microsoft.Practices.Prism.Events;

    public class RequestAttachJavaScriptToStore : CompositePresentationEvent<string>
    { }
}
