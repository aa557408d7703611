/*
 * Empty class used as the payload type for events that carry no data.
 */
namespace Vigilante.Core.Events
{
    using Microsoft.Practices.Prism.Events;

    public class Ignore { }
}
