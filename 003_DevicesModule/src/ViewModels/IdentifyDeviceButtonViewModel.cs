/*
 * Ribbon button in the "MVI" group of the Home tab that follows the shared device's connection
 * events. When clicked with a device connected, it writes an output line and requests an update
 * check. Connection changes raise property-change notifications for IsDeviceConnected and
 * CanIdentifyDevice on the application dispatcher, so the button's enabled state follows the
 * device.
 */
using System.ComponentModel.Composition;
using System.Windows;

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
    public class IdentifyDeviceButtonViewModel : PrismBurnViewModel, IRibbonContent
    {
        private readonly IEventAggregator Eventor;
        private IDevice ConnectedDevice;

        private bool _IsDeviceConnected;

        public string DeviceID
        {
            get { return ConnectedDevice.Name; }
        }

        /// <summary>
        /// The getter reads the device's live state; the value given to the setter is stored but
        /// only serves to trigger the change notifications.
        /// </summary>
        public bool IsDeviceConnected
        {
            get
            {
                return ConnectedDevice.IsConnected;
            }

            set
            {
                _IsDeviceConnected = value;
                // Queued with BeginInvoke, so the setter returns before the view is told.
                Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    this.NotifyOfPropertyChange(() => IsDeviceConnected);
                    this.NotifyOfPropertyChange(() => CanIdentifyDevice);
                }));
            }
        }

        /// <summary>
        /// Enabled exactly when the device reports itself connected.
        /// </summary>
        public bool CanIdentifyDevice
        {
            get
            {
                return IsDeviceConnected;
            }
        }

        public string Tab
        {
            get { return "Home"; }
        }

        public string Group
        {
            get { return "MVI"; }
        }

        [ImportingConstructor]
        public IdentifyDeviceButtonViewModel(IEventAggregator eventor, refselector<IDevice> deviceFactory)
        {
            Eventor = eventor;
            ConnectedDevice = +deviceFactory;
            ConnectedDevice.OnConnected += ConnectedDevice_OnConnected;
            ConnectedDevice.OnDisconnected += ConnectedDevice_OnDisconnected;
        }

        /// <summary>
        /// device disconnected notification
        /// </summary>
        /// <param name="state"></param>
        private void ConnectedDevice_OnDisconnected(ConnectionState state)
        {
            IsDeviceConnected = false;
        }

        private void ConnectedDevice_OnConnected(ConnectionState state)
        {
            // AlreadyConnected and any other state than Connected count as not connected here.
            IsDeviceConnected = (state == ConnectionState.Connected);
        }

        // performed when display-identity button is clicked.
        public void IdentifyDevice()
        {
            // Does nothing when the device is not connected; the CheckForUpdatesRequest is handled
            // in ModuleInit.
            if (ConnectedDevice.IsConnected)
            {
                Eventor.GetEvent<PublishOutputEvent>().Publish(string.Format("Device {0} (SN {1}) connected AND authenticated/unlocked on USB.", ConnectedDevice.Name, ConnectedDevice.SerialNumber));

                // Force the view to be visible (by publishing  "check for updates"  event)
                Eventor.GetEvent<CheckForUpdatesRequest>().Publish(null);
            }
        }
    }

}
