/*
 * Extension methods on IRegionManager that find the views in a named region whose data context is
 * an IDockableContent with a given TabName. They read or change the AvalonDock DocumentContent
 * that parents each such view. Both methods marshal the work onto the first view's Dispatcher.
 * SetTabVisibility queues the work and returns at once, while GetTabState waits for it so that the
 * returned state is filled in.
 */
using System.Linq;
using System.Windows;
using Microsoft.Practices.Prism.Regions;

namespace Infrastructure
{
    public static class RegionExtensions
    {
        public static void SetTabVisibility(this IRegionManager self, string regionName, string tabName, bool visibility, bool activate)
        {
            var region = self.Regions[regionName];
            // Only FrameworkElement views are kept, because the work needs Dispatcher, DataContext
            // and Parent; the list is taken before dispatching.
            var views = region.Views.Where(f => f is FrameworkElement).Select(f => (FrameworkElement)f).ToList();
            // With no views there is no dispatcher to use, so nothing happens.
            if (views.Count == 0) return;

            views.First().Dispatcher.BeginInvoke((System.Action)(() =>
            {
                foreach (var view in views)
                {
                    // A view that throws InvalidOperationException is skipped, and the loop goes
                    // on with the next view.
                    try
                    {
                        var dockable = view.DataContext as IDockableContent;
                        if (dockable != null && dockable.TabName == tabName)
                        {
                            var tab = view.Parent as AvalonDock.DocumentContent;
                            if (tab != null)
                            {
                                tab.Visibility = visibility ? Visibility.Visible : Visibility.Hidden;
                                if (visibility) tab.Show();
                                if (activate) tab.Activate();
                            }
                        }
                    } catch(System.InvalidOperationException)
                    {}
                }
            }));
        }

        public static RegionManagerTabState GetTabState(this IRegionManager self, string regionName, string tabName)
        {
            var region = self.Regions[regionName];
            var rval = new RegionManagerTabState();
            var views = region.Views.Where (f => f is FrameworkElement).Select (f => (FrameworkElement)f).ToList ();
            if (views.Count == 0)
                return rval;

            views.First().Dispatcher.Invoke((System.Action)(() =>
            {
                foreach (var view in views)
                {
                    try
                    {
                        var dockable = view.DataContext as IDockableContent;
                        if (dockable != null && dockable.TabName == tabName)
                        {
                            // IsAlive is set for any matching view, even one whose parent is not a
                            // DocumentContent; then IsVisible and IsActive stay false. With
                            // several matches, the last tab found sets them.
                            rval.IsAlive = true; 
                            var tab = view.Parent as AvalonDock.DocumentContent;
                            if (tab != null)
                            {
                                rval.IsVisible = tab.Visibility == Visibility.Visible;
                                rval.IsActive = tab.IsActiveContent;
                            }
                        }
                    }
                    catch (System.InvalidOperationException)
                    { }
                }
            }));

            return rval;
        }

        public class RegionManagerTabState
        {
            public bool IsAlive; 
            public bool IsVisible;
            public bool IsActive; 
        }
    }
}
