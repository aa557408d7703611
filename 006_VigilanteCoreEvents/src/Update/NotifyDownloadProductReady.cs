/*
 * Prism aggregator event carrying a sequence of integers, which a subscriber may enumerate more
 * than once.
 */
namespace Vigilante.Core.Events.Update
{
    using System.Collections.Generic;

    using Microsoft.Practices.Prism.Events;

    public class NotifyDownloadProductReady : CompositePresentationEvent<IEnumerable<int>>
    { }
}
