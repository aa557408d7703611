/*
 * Prism aggregator event whose payload pairs a string Name with an untyped BoundObject, both null
 * until assigned.
 */
namespace Vigilante.Core.Events.WebView
{
    using Microsoft.Practices.Prism.Events;

    public class RequestRegisterJsObjectToRegistration : CompositePresentationEvent<RegisterJsRequestToRegistration>
    { }

    public class RegisterJsRequestToRegistration
    {
        public string Name { get; set; }
        public object BoundObject { get; set; }
    }
}
