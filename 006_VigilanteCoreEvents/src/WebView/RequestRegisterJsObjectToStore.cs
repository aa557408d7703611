/*
 * Prism aggregator event whose payload pairs a string Name with an untyped BoundObject, laid out
 * like the registration variant.
 */
namespace Vigilante.Core.Events.WebView
{
    using Microsoft.Practices.Prism.Events;

    public class RequestRegisterJsObjectToStore : CompositePresentationEvent<RegisterJsRequestToStore>
    { }

    public class RegisterJsRequestToStore
    {
        public string Name { get; set; }
        public object BoundObject { get; set; }
    }
}
