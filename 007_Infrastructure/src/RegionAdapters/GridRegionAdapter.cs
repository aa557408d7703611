/*
 * Maps a Prism region onto a WPF Grid. Views added to the region become children of the grid, and
 * removed views are taken out of it. The region is an AllActiveRegion, so every view in it counts
 * as active.
 */
using System.Windows;
using System.ComponentModel.Composition;
using System.Windows.Controls;
using Microsoft.Practices.Prism.Regions;
using System.Collections.Specialized;

namespace Infrastructure.RegionAdapters
{
    public class GridRegionAdapter : RegionAdapterBase<Grid>
    {
        public GridRegionAdapter(IRegionBehaviorFactory behaviorFactory)
            : base(behaviorFactory)
        {            
        }

        protected override void Adapt(IRegion region, Grid regionTarget)
        {
            region.Views.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach(FrameworkElement element in e.NewItems)
                    {
                        // No row or column is set here, so each child goes wherever its own Grid
                        // attached properties place it, by default cell 0,0.
                        regionTarget.Children.Add(element);                        
                    }
                }

                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach(FrameworkElement element in e.OldItems)
                    {
                        // The Contains check lets a view that is already gone from the grid pass
                        // without change.
                        if (regionTarget.Children.Contains (element))
                            regionTarget.Children.Remove( element);
                    }

                }
            };
        }

        protected override IRegion CreateRegion()
        {
            return new AllActiveRegion();
        }
    }
}
