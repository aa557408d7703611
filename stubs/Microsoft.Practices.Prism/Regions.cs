// Stand-in for Prism 4's regions (Microsoft.Practices.Prism.Regions), which no registry serves.
// An element in a view names a region with the attached RegionManager.RegionName; the adapter
// mapped to the element's type makes the region and puts into the element each view that the
// region receives. RegisterViewWithRegion adds a view at once, or when the region is made.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using CommonServiceLocator;

namespace Microsoft.Practices.Prism.Regions
{
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
    }

    public interface IRegionCollection
    {
        IRegion this[string regionName] { get; }
        void Add(IRegion region);
    }

    public interface IRegion
    {
        string Name { get; set; }
        IViewsCollection Views { get; }
        void Add(object view);
    }

    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
    }

    /// <summary>Given to every region adapter; the regions here need no further behaviours.</summary>
    public interface IRegionBehaviorFactory
    {
    }

    public class RegionBehaviorFactory : IRegionBehaviorFactory
    {
    }

    public interface IRegionAdapter
    {
        IRegion Initialize(object regionTarget, string regionName);
    }

    public class Region : IRegion
    {
        private readonly ViewsCollection views = new ViewsCollection();

        public string Name { get; set; }
        public IViewsCollection Views { get { return views; } }

        public void Add(object view)
        {
            views.Add(view);
        }

        private class ViewsCollection : ObservableCollection<object>, IViewsCollection
        {
        }
    }

    /// <summary>A region that shows one view at a time (its adapter decides how).</summary>
    public class SingleActiveRegion : Region
    {
    }

    /// <summary>A region whose views all show together.</summary>
    public class AllActiveRegion : Region
    {
    }

    public abstract class RegionAdapterBase<T> : IRegionAdapter where T : class
    {
        protected RegionAdapterBase(IRegionBehaviorFactory regionBehaviorFactory)
        {
        }

        public IRegion Initialize(object regionTarget, string regionName)
        {
            var region = CreateRegion();
            region.Name = regionName;
            Adapt(region, (T)regionTarget);
            return region;
        }

        protected abstract void Adapt(IRegion region, T regionTarget);

        protected abstract IRegion CreateRegion();
    }

    /// <summary>Which adapter makes the regions of which kind of element.</summary>
    public class RegionAdapterMappings
    {
        private readonly Dictionary<Type, IRegionAdapter> mappings = new Dictionary<Type, IRegionAdapter>();

        public void RegisterMapping(Type controlType, IRegionAdapter adapter)
        {
            mappings.Add(controlType, adapter);
        }

        /// <summary>The adapter of the type or of its nearest base type.</summary>
        public IRegionAdapter GetMapping(Type controlType)
        {
            for (var type = controlType; type != null; type = type.BaseType)
            {
                IRegionAdapter adapter;
                if (mappings.TryGetValue(type, out adapter))
                    return adapter;
            }
            throw new KeyNotFoundException("No region adapter is mapped to " + controlType.FullName);
        }
    }

    public class RegionManager : IRegionManager
    {
        private readonly RegionCollection regions = new RegionCollection();

        public IRegionCollection Regions { get { return regions; } }

        /// <summary>
        /// Set on an element in XAML, it makes a region of that name through the adapter mapped to
        /// the element's type, and adds it to the program's region manager.
        /// </summary>
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static string GetRegionName(DependencyObject element)
        {
            return (string)element.GetValue(RegionNameProperty);
        }

        public static void SetRegionName(DependencyObject element, string regionName)
        {
            element.SetValue(RegionNameProperty, regionName);
        }

        private static void OnRegionNameChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            var locator = ServiceLocator.Current;
            var adapter = locator.GetInstance<RegionAdapterMappings>().GetMapping(element.GetType());
            locator.GetInstance<IRegionManager>().Regions.Add(adapter.Initialize(element, (string)e.NewValue));
        }

        internal class RegionCollection : IRegionCollection
        {
            private readonly Dictionary<string, IRegion> regions = new Dictionary<string, IRegion>();
            private readonly Dictionary<string, List<Action<IRegion>>> pending = new Dictionary<string, List<Action<IRegion>>>();

            public IRegion this[string regionName]
            {
                get
                {
                    IRegion region;
                    if (!regions.TryGetValue(regionName, out region))
                        throw new KeyNotFoundException("No region is named " + regionName);
                    return region;
                }
            }

            public void Add(IRegion region)
            {
                regions.Add(region.Name, region);
                List<Action<IRegion>> actions;
                if (pending.TryGetValue(region.Name, out actions))
                {
                    pending.Remove(region.Name);
                    actions.ForEach(action => action(region));
                }
            }

            /// <summary>Runs the action on the named region now, or once it is added.</summary>
            public void WhenAdded(string regionName, Action<IRegion> action)
            {
                IRegion region;
                if (regions.TryGetValue(regionName, out region))
                {
                    action(region);
                    return;
                }
                List<Action<IRegion>> actions;
                if (!pending.TryGetValue(regionName, out actions))
                    pending[regionName] = actions = new List<Action<IRegion>>();
                actions.Add(action);
            }
        }
    }

    public static class RegionManagerExtensions
    {
        /// <summary>
        /// Puts the view that getContentDelegate makes into the named region: now if the region
        /// exists, else as soon as a view declares it.
        /// </summary>
        public static IRegionManager RegisterViewWithRegion(this IRegionManager regionManager, string regionName, Func<object> getContentDelegate)
        {
            ((RegionManager.RegionCollection)regionManager.Regions).WhenAdded(regionName, region => region.Add(getContentDelegate()));
            return regionManager;
        }
    }
}
