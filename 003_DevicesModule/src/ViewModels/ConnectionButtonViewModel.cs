/*
 * Ribbon content for the "devices" group of the Home tab. Its single action asks the communication
 * driver to prompt for a Bluetooth serial-port connection.
 */
using System.ComponentModel.Composition;

using Common;
using Microsoft.Practices.Prism.Events;
using Devices.Common.Interfaces;
using Vigilante.Core.Events;
using Infrastructure;
using Vigilante;
using Devices.Communication;

namespace DevicesModule.ViewModels
{

    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    class ConnectionButtonViewModel : PrismBurnViewModel, IRibbonContent
    {
        protected readonly IEventAggregator EventAggregator;

        [ImportingConstructor]
        public ConnectionButtonViewModel(IEventAggregator eventAggregator)
        {
            EventAggregator = eventAggregator;
        }

        public string Tab
        {
            get { return "Home"; }
        }

        public string Group
        {
            get { return "devices"; }
        }

        /// <summary>
        /// Asks only for the BT_SPP device class; this view model keeps no state about the result.
        /// </summary>
        public void BluetoothConnect()
        {
            CommunicationDriver.PromptToConnect(Devices.Communication.Devices.DeviceClasses.BT_SPP);
        }
    }
}
