/*
 * View model that fetches the shared device through the factory on construction. It attaches
 * handlers that write connection messages to the output through PublishOutputEvent.
 */
using System.ComponentModel.Composition;

using Common;
using Devices.Common.Interfaces;
using Devices.Common.Models;
using Infrastructure;
using Microsoft.Practices.Prism.Events;
using Vigilante.Core.Events;

namespace DevicesModule.ViewModels
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MainDeviceViewModel : PrismBurnViewModel
    {
        private readonly IEventAggregator Eventor;
        /// <summary>
        /// Kept after construction, though only the constructor uses it in this class.
        /// </summary>
        protected refselector<IDevice> DeviceFactory { get; private set; }
        [ImportingConstructor]
        public MainDeviceViewModel(IEventAggregator eventAggregator,
            refselector<IDevice> deviceFactory)
        {
            DeviceFactory = deviceFactory;
            Eventor = eventAggregator;

            var device = +DeviceFactory;
            InitDeviceNotifications(device);
        }

        /// <summary>
        /// Establish device notification callbacks
        /// </summary>
        /// <param name="device">The or a device instance</param>
        public void InitDeviceNotifications(IDevice device)
        {
            var evtOutput = Eventor.GetEvent<PublishOutputEvent>();
            evtOutput.Publish("Attempting to establish connection with any USB connected devices...");

            device.OnConnected += connState =>
            {
                switch (connState)
                {
                    case ConnectionState.AlreadyConnected:
                        evtOutput.Publish($"Device already connected, please disconnect device {device.Name}!");
                        break;
                    case ConnectionState.Connected:
                        evtOutput.Publish($"Device {device.Name} connected to USB port!");
                        break;
                }
            };
            device.OnDisconnected += connState =>
            {
                evtOutput.Publish($"Device {device.Name} disconnected.");
            };
        }
    }
}
