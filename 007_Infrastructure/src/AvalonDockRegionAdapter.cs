/*
 * Maps a Prism region onto an AvalonDock DockablePane. Each view added to the region is wrapped in
 * a DockableContent and put at the front of the pane, titled from its data context when that
 * implements IDockableContent. Other collection actions leave the pane unchanged.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using AvalonDock;
using Microsoft.Practices.Prism.Regions;

namespace Infrastructure
{
    [Export(typeof(AvalonDockRegionAdapter))]
    public class AvalonDockRegionAdapter : RegionAdapterBase<DockablePane>
    {
        public AvalonDockRegionAdapter( IRegionBehaviorFactory regionFactory)
            : base(regionFactory)
        {
        }

        protected override void Adapt( IRegion region, DockablePane regionTarget)
        {
            region.Views.CollectionChanged += ( sender, e) =>
                {
                    switch( e.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            // Each new item must be a FrameworkElement; the foreach cast throws
                            // otherwise.
                            foreach( FrameworkElement element in e.NewItems)
                            {
                                var dockableContent = new DockableContent();
                                // Without IDockableContent the title stays unset.
                                if( element.DataContext is IDockableContent)
                                {
                                    dockableContent.Title = (element.DataContext as IDockableContent).TabName;
                                }
                                dockableContent.Content = element;
                                // Inserting at index 0 puts the newest view first, so adding views
                                // A then B leaves B before A.
                                regionTarget.Items.Insert( 0, dockableContent);
                            }
                            break;
                    }
                };
        }

        protected override IRegion CreateRegion()
        {
            return new SingleActiveRegion();
        }
    }
}
