using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using AvalonDock;
using Caliburn.Micro;
using Common;
using CommonServiceLocator;
using Infrastructure;
using Infrastructure.RegionAdapters;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Windows.Controls.Ribbon;
using UpdateClient.ViewModels;
using UpdateClient.Views;
using Vigilante.Core.Events;
using WindowsCommon;
using IEventAggregator = Microsoft.Practices.Prism.Events.IEventAggregator;

namespace UpdateClient
{
    /// <summary>
    /// Composes the program with MEF for Prism and Caliburn.Micro alike, shows the shell bound to
    /// its view model, then initialises the modules, and shuts them down when the shell closes.
    /// </summary>
    public class Bootstrapper : MefBootstrapper
    {
        /// <summary>
        /// The assemblies of the program's parts and views, and each module's assembly, whose
        /// ModuleExport makes it a module.
        /// </summary>
        private static readonly Assembly[] PartAssemblies =
        {
            typeof(Bootstrapper).Assembly,
            typeof(PrismBurn).Assembly,
            typeof(MefDI).Assembly,
            typeof(DILocator).Assembly,
            typeof(WebViewModule.ModuleInit).Assembly,
            typeof(DevicesModule.ModuleInit).Assembly,
            typeof(Devices.Communication.CommunicationDriver).Assembly,
            typeof(Devices.Communication.Selsania.Protocol.BootLoaderPacketParser).Assembly,
        };

        protected override void ConfigureAggregateCatalog()
        {
            foreach (var assembly in PartAssemblies)
                AggregateCatalog.Catalogs.Add(new AssemblyCatalog(assembly));
        }

        /// <summary>
        /// DILocator, IDI and Caliburn's IoC all reach this container; Caliburn's Execute runs on
        /// this (the UI) thread's dispatcher.
        /// </summary>
        protected override void ConfigureContainer()
        {
            base.ConfigureContainer();
            MefDI.Initialize(Container);
            PlatformProvider.Current = new DispatcherPlatformProvider();
            IoC.GetInstance = (type, key) => ServiceLocator.Current.GetInstance(type, key);
            IoC.GetAllInstances = type => ServiceLocator.Current.GetAllInstances(type);
            IoC.BuildUp = instance => Container.SatisfyImportsOnce(instance);
            AssemblySource.Instance.AddRange(PartAssemblies);
        }

        protected override RegionAdapterMappings ConfigureRegionAdapterMappings()
        {
            var mappings = base.ConfigureRegionAdapterMappings();
            var behaviors = Container.GetExportedValue<IRegionBehaviorFactory>();
            mappings.RegisterMapping(typeof(Grid), new GridRegionAdapter(behaviors));
            mappings.RegisterMapping(typeof(Ribbon), new RibbonRegionAdapter(behaviors));
            mappings.RegisterMapping(typeof(DockablePane), new AvalonDockRegionAdapter(behaviors));
            mappings.RegisterMapping(typeof(DocumentPane), new DocumentRegionAdapter(Container.GetExportedValue<IEventAggregator>(), behaviors));
            return mappings;
        }

        protected override DependencyObject CreateShell()
        {
            var shell = new ShellView();
            ViewModelBinder.Bind(Container.GetExportedValue<UpdateWindowViewModel>(), shell, null);
            return shell;
        }

        protected override void InitializeShell()
        {
            Application.Current.MainWindow = (Window)Shell;
            Application.Current.MainWindow.Show();
        }

        protected override void InitializeModules()
        {
            base.InitializeModules();
            Container.GetExportedValue<IEventAggregator>().GetEvent<AppShutdown>().Subscribe(closing =>
            {
                if (!closing.Cancel)
                    foreach (var module in Container.GetExportedValues<IModule>().OfType<IVigilanteModule>())
                        module.Shutdown();
            });
        }
    }
}
