/*
 * Prism aggregator event with a single string payload.
 */
namespace Vigilante.Core.Events.WebView
{
    using Microsoft.Practices.Prism.Events;

    public class NotifyUpdateConnectionClosing : CompositePresentationEvent<string>
    { }
}
