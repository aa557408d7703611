// Stand-in for Prism 4's MefBootstrapper (Microsoft.Practices.Prism.MefExtensions), which no
// registry serves: it builds the MEF catalog and container, sets the service locator, registers
// the region adapter mappings, makes the shell and initialises every exported module.
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Windows;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;

namespace Microsoft.Practices.Prism.MefExtensions
{
    public abstract class MefBootstrapper
    {
        protected AggregateCatalog AggregateCatalog { get; set; }
        protected CompositionContainer Container { get; set; }
        protected DependencyObject Shell { get; set; }

        public void Run()
        {
            // This assembly's parts are the event aggregator, region manager and service locator.
            AggregateCatalog = new AggregateCatalog(new AssemblyCatalog(typeof(MefBootstrapper).Assembly));
            ConfigureAggregateCatalog();
            // Thread-safe: the device discovery thread takes parts from the container too.
            Container = new CompositionContainer(AggregateCatalog, true);
            ConfigureContainer();
            Shell = CreateShell();
            if (Shell != null)
                InitializeShell();
            InitializeModules();
        }

        protected virtual void ConfigureAggregateCatalog()
        {
        }

        protected virtual void ConfigureContainer()
        {
            Container.ComposeExportedValue(Container);
            ServiceLocator.SetLocatorProvider(() => Container.GetExportedValue<IServiceLocator>());
            Container.ComposeExportedValue(ConfigureRegionAdapterMappings());
        }

        protected virtual RegionAdapterMappings ConfigureRegionAdapterMappings()
        {
            return new RegionAdapterMappings();
        }

        protected abstract DependencyObject CreateShell();

        protected virtual void InitializeShell()
        {
        }

        protected virtual void InitializeModules()
        {
            foreach (var module in Container.GetExportedValues<IModule>())
                module.Initialize();
        }
    }
}
