// Stand-in for the MEF exports of Prism 4's MefExtensions, which no registry serves: the shared
// event aggregator, region manager and region behaviour factory, and an IServiceLocator over the
// container (the container itself must be an exported value, as MefBootstrapper makes it).
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;

namespace Microsoft.Practices.Prism.MefExtensions
{
    [Export(typeof(IEventAggregator)), PartCreationPolicy(CreationPolicy.Shared)]
    public class MefEventAggregator : EventAggregator
    {
    }

    [Export(typeof(IRegionManager)), PartCreationPolicy(CreationPolicy.Shared)]
    public class MefRegionManager : RegionManager
    {
    }

    [Export(typeof(IRegionBehaviorFactory)), PartCreationPolicy(CreationPolicy.Shared)]
    public class MefRegionBehaviorFactory : RegionBehaviorFactory
    {
    }

    [Export(typeof(IServiceLocator)), PartCreationPolicy(CreationPolicy.Shared)]
    public class MefServiceLocatorAdapter : ServiceLocatorImplBase
    {
        private readonly CompositionContainer container;

        [ImportingConstructor]
        public MefServiceLocatorAdapter(CompositionContainer container)
        {
            this.container = container;
        }

        /// <summary>The first export of the type (or of the key as contract name).</summary>
        protected override object DoGetInstance(Type serviceType, string key)
        {
            var export = container.GetExports(serviceType, null, key).FirstOrDefault();
            if (export == null)
                throw new ActivationException("No export of " + (key ?? serviceType.FullName));
            return export.Value;
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return container.GetExports(serviceType, null, null).Select(export => export.Value);
        }
    }
}
