/*
 * Prism aggregator event carrying a single string as its payload.
 */
namespace Vigilante.Core.Events
{
    using Microsoft.Practices.Prism.Events;

    public class ProjectFileOpenRequested : CompositePresentationEvent<string> { }
}
