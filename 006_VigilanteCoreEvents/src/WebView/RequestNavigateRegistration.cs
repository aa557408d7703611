/*
 * Prism aggregator event carrying a System.Uri payload rather than a raw string.
 */
namespace Vigilante.Core.Events.WebView
{
    using System;

    using Microsoft.Practices.Prism.Events;

    public class RequestNavigateRegistration : CompositePresentationEvent<Uri>
    { }
}
