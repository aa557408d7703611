/*
 * Prism aggregator event whose NavigateAndRegisterObject payload carries two strings, URL and
 * JavaScript, both null until assigned.
 */
namespace Vigilante.Core.Events.WebView
{
    using Microsoft.Practices.Prism.Events;

    public class RequestNavigateAndAttachToRegistration : CompositePresentationEvent<NavigateAndRegisterObject>
    { }

    public class NavigateAndRegisterObject
    {
        public string URL { get; set; }
        public string JavaScript { get; set; }
    }
}
