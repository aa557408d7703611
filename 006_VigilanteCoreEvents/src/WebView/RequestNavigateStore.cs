/*
 * Prism aggregator event whose payload is a System.Uri, not a plain string.
 */
namespace Vigilante.Core.Events.WebView
{
    using System;

    using Microsoft.Practices.Prism.Events;

    public class RequestNavigateStore : CompositePresentationEvent<Uri>
    { }
}
