/*
 * Prism aggregator event carrying a RegionViewInfo, a pair of strings naming a view and a region,
 * both null until assigned.
 */
namespace Vigilante.Core.Events.Composition
{
    using Microsoft.Practices.Prism.Events;

    public class RegisterWithViewRegion : CompositePresentationEvent<RegionViewInfo>
    {
    }

    public class RegionViewInfo
    {
        public string View { get; set; }
        public string Region { get; set; }
    }
}
