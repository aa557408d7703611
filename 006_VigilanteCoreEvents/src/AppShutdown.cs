/*
 * Prism aggregator event whose CancelEventArgs payload lets a subscriber set Cancel for the
 * publisher to read afterwards.
 */
namespace Vigilante.Core.Events
{
    using System.ComponentModel;

    using Microsoft.Practices.Prism.Events;

    public class AppShutdown : CompositePresentationEvent<CancelEventArgs> { }
}
