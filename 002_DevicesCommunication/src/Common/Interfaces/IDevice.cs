using System;
using System.Collections.Generic;
using System.ComponentModel;
using Devices.Common.Models;
using Devices.Common.Xml.Interfaces;

namespace Devices.Common.Interfaces
{
    /// <summary>
    /// The connected tuning device as the program's modules see it: whether it is there, who it
    /// is, its session, and the updates the update service has for it. The vehicle, file-slot and
    /// prompt members belong to devices that tune vehicles.
    /// </summary>
    public interface IDevice : INotifyPropertyChanged, IDisposable
    {
        IDeviceInfoXml DeviceInfo { get; }
        IDeviceStatusXml DeviceStatus { get; }
        void ForceIdle(Action<DeviceResult, Exception> onIdle);
        void WaitForIdle(Action onNoIdle);
        int VehicleCount { get; }
        IList<string> VehicleVins { get; }
        int CurrentVehicleNumber { get; set; }
        IList<IDeviceStatusXml> DeviceVehiclesStatus { get; }
        void QueryDevice(Action<QueryDeviceResult> resultCallback, bool forceUpdate = false);
        void ReadStockFile(Action<bool, Exception> completionResult);
        void BuildVehicle(Action<bool, Exception> completionResult);
        void ReadCalibration(int fileSlotId, Action<bool, byte[]> completionResult);
        IHarleyFileOptionsXml FileSlots { get; }
        IHarleyFileOptionsXml GetFileSlots(int vehicle);
        bool NeedsToReadStock();
        void SetCurrentSlot(int fileSlotId, Action<bool, Exception> completionCallback);
        void ResetCurrentSlot(Action<bool> completionCallback);

        void CustomMenuWizard(Action<IMenuWizardXml, Action<int>> processMenuSelection, Action<DeviceResult> completionCallback);
        bool SuppressMessages { get; set; }
        bool SuppressPrompts { get; set; }
        bool SuppressErrors { get; set; }
        int RegisterDeviceErrorHandler(Action<int, string, GuiPromptType, int> callBack);
        void UnregisterDeviceErrorHandler(int handlerId);
        int RegisterDevicePromptHandler(Action<int, string, GuiPromptType> callBack);
        void UnregisterDevicePromptHandler(int handlerId);
        int RegisterDeviceMessageHandler(Action<string> callBack);
        void UnregisterDeviceMessageHandler(int handlerId);
        void SubqueryDevice(QueryDeviceSelector requestedFields, QueryDeviceSelector fieldsToForceUpdate, Action<QueryDeviceResult> resultCallback);

        bool IsConnected { get; }
        string Name { get; }
        string SerialNumber { get; }
        long TunerID { get; }
        float OperationProgress { get; }
        IPlatformDeviceService PlatformServices { get; }

        event DeviceEventDelegate OnConnected;
        event DeviceEventDelegate OnDisconnected;
        /// <summary>A handler added while a device is connected hears of it at once.</summary>
        event DeviceEventDelegate OnDiscovered;

        /// <summary>Handshakes with the device, which sets Name, SerialNumber and TunerID.</summary>
        void Identify(Action<DeviceResult> onIdentified);

        /// <summary>Ends the session that Identify opened (a GUI device reboots).</summary>
        void EndSession(Action<DeviceResult> onSessionEnded);

        /// <summary>The update service's list for this device, or an exception.</summary>
        void CheckForUpdates(Action<List<DeviceUpdateItem>, Exception> updateHandler);
    }
}
