/*
 * Wires the shared device into the application when the module loads. It selects the DeviceWrapper
 * implementation, registers the ribbon buttons and the update document view, and links device and
 * application events to the update view model. Connects publish NotifyDeviceConnected, and
 * unplanned disconnects cancel and reset an update. Application shutdown cancels the update and
 * releases the device and the communication driver.
 */
using System;
using Common;
using Common.Interfaces;
using Devices.Common.Interfaces;
using Devices.Communication;
using Infrastructure;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using DevicesModule.Views;
using Vigilante;
using Vigilante.Core.Events;
using Vigilante.Core.Events.Devices;
using DevicesModule.ViewModels;
using System.ComponentModel.Composition;

namespace DevicesModule
{
    [ModuleExport("DevicesModule", typeof(IModule))]
    public class ModuleInit : IVigilanteModule
    {
        private readonly IRegionManager RegionManager;
        private readonly IEventAggregator Eventor;
        private readonly refselector<IDevice> DeviceFactory;
        private readonly IDI DI;

        public MainDeviceViewModel DeviceViewModel { get; set; }

        [ImportingConstructor]
        public ModuleInit(IRegionManager regionManager, IEventAggregator eventor, refselector<IDevice> deviceFactory, IDI di)
        {
            DI = di;
            RegionManager = regionManager;
            Eventor = eventor;
            DeviceFactory = deviceFactory;
            // Set before MainDeviceViewModel is built, since that constructor fetches the device
            // through the factory.
            DeviceFactory.Selector = "DeviceWrapper"; 

            DeviceViewModel = new MainDeviceViewModel(Eventor, DeviceFactory);
        }
        
        public void Initialize()
        {
            UpdateDeviceViewModel updateVm = null;
            // All handlers below capture this one device instance.
            var device = +DeviceFactory;

            RegionManager.RegisterViewWithRegion(RegionNames.RibbonRegion, () => PrismBurn.NewView<IdentifyDeviceButtonViewModel>());
            RegionManager.RegisterViewWithRegion(RegionNames.RibbonRegion, () => PrismBurn.NewView<ConnectionButtonViewModel>());
            // Invoke runs synchronously, so updateVm is assigned before the view registration and
            // the handlers below use it.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke((Action)(() => {
                updateVm = DI.New<UpdateDeviceViewModel>();
            }));

            RegionManager.RegisterViewWithRegion(RegionNames.MainDocumentRegion, () => (UpdateDeviceView)PrismBurn.NewView<UpdateDeviceViewModel>(updateVm));

            Eventor.GetEvent<CheckForUpdatesRequest>().Subscribe(_ =>
            {
                // Starts an update and shows the update tab only when the device is connected and
                // no programming is running.
                if (device.IsConnected && !updateVm.IsCurrentlyProgramming)
                {
                    RegionManager.SetTabVisibility(RegionNames.MainDocumentRegion, UpdateDeviceViewModel.Tab, true, true);
                    updateVm.Kickoff();
                }
            });

            device.OnConnected += _ =>
            {
                Eventor.GetEvent<NotifyDeviceConnected>().Publish(device);
            };

            device.OnDisconnected += _ =>
            {
                // A disconnect flagged as planned by a paused programmer leaves the update intact.
                if (updateVm.Programmer != null && !updateVm.Programmer.PlannedDisconnect)
                {
                    updateVm.Cancel();
                    updateVm.Reset();
                }
            };

            Eventor.GetEvent<AppShutdown>().Subscribe(_ =>
            {
                // Nothing is cancelled or released when no device is connected at shutdown.
                if (device.IsConnected)
                {
                    updateVm.Cancel();
                    Shutdown();
                }
            });
        }

        /// <summary>
        /// Disposes the device only if it implements IDisposable, then shuts the communication
        /// driver down.
        /// </summary>
        public void Shutdown()
        {
            (+DeviceFactory as IDisposable)?.Dispose();
            CommunicationDriver.Shutdown();
        }
    }

}
