/*
 * Adapts whatever device the communication driver attaches into an IDevice, and drives
 * identification, session shutdown and update checks over its protocol. The constructor registers
 * DeviceConnect and DeviceDisconnect with CommunicationDriver; from then on those hooks replace or
 * clear Proto, reset TunerID and raise connection and property-change events. Identify runs a
 * handshake over Proto once a cipher exists and records TunerID, Name and SerialNumber, while
 * EndSession resets the device and zeroes TunerID again. CheckForUpdates chains IdentifyAndGo, an
 * EEPROM read, Disconnector/EndSession, a cloud request and a final re-identification, all through
 * callbacks. Proto and TunerID are shared with driver callbacks that can run between steps, so
 * several methods copy Proto into a local before using it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Reactive.Linq;
using System.Threading;
using Common;
using Common.Interfaces;
using Devices.Common.Interfaces;

using Devices.Common.Xml.Interfaces;

using Devices.Communication.Interfaces.Toolkit;

using Devices.Communication;

using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Selsania.Toolkit;
using DeviceProgrammer = Devices.Communication.Selsania.Toolkit.DeviceProgrammer;

using Devices.Common.Models;
using Microsoft.Practices.Prism.Events;
using Vigilante.Core.Events;

namespace DevicesModule
{
    /// <summary>
    /// CreationPolicy.Shared makes MEF hand out a single instance per container, so the connection
    /// state held here is seen by every importer of IDevice.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [IOCBinder(typeof(IDevice), IOCBinderPolicy.ReuseInstance)]
    class DeviceWrapper : IDevice
    {
        #region IDevice information members

        public IDeviceInfoXml DeviceInfo
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public IDeviceStatusXml DeviceStatus
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public void ForceIdle(Action<DeviceResult, Exception> onIdle)
        {
            throw new NotImplementedException();
        }

        public void WaitForIdle(Action onNoIdle)
        {
            throw new NotImplementedException();
        }

        public int VehicleCount
        {
            get { throw new NotImplementedException(); }
        }

        public System.Collections.Generic.IList<string> VehicleVins
        {
            get { throw new NotImplementedException(); }
        }

        public int CurrentVehicleNumber
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public System.Collections.Generic.IList<IDeviceStatusXml> DeviceVehiclesStatus
        {
            get { throw new NotImplementedException(); }
        }

        public void QueryDevice(Action<QueryDeviceResult> resultCallback, bool forceUpdate = false)
        {
            throw new NotImplementedException();
        }

        public void ReadStockFile(Action<bool, Exception> completionResult)
        {
            throw new NotImplementedException();
        }

        public void BuildVehicle(Action<bool, Exception> completionResult)
        {
            throw new NotImplementedException();
        }

        public void ReadCalibration(int fileSlotId, Action<bool, byte[]> completionResult)
        {
            throw new NotImplementedException();
        }

        public IHarleyFileOptionsXml FileSlots
        {
            get { throw new NotImplementedException(); }
        }

        public IHarleyFileOptionsXml GetFileSlots(int vehicle)
        {
            throw new NotImplementedException();
        }

        public bool NeedsToReadStock()
        {
            throw new NotImplementedException();
        }

        public void SetCurrentSlot(int fileSlotId, Action<bool, Exception> completionCallback)
        {
            throw new NotImplementedException();
        }

        public void ResetCurrentSlot(Action<bool> completionCallback)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IDevice prompt & error handling members
        public void CustomMenuWizard(Action<IMenuWizardXml, Action<int>> processMenuSelection, Action<DeviceResult> completionCallback)
        {
            throw new NotImplementedException();
        }

        public bool SuppressMessages
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public bool SuppressPrompts
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public bool SuppressErrors
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public int RegisterDeviceErrorHandler(Action<int, string, GuiPromptType, int> callBack)
        {
            throw new NotImplementedException();
        }

        public void UnregisterDeviceErrorHandler(int handlerId)
        {
            throw new NotImplementedException();
        }

        public int RegisterDevicePromptHandler(Action<int, string, GuiPromptType> callBack)
        {
            throw new NotImplementedException();
        }

        public void UnregisterDevicePromptHandler(int handlerId)
        {
            throw new NotImplementedException();
        }

        public int RegisterDeviceMessageHandler(Action<string> callBack)
        {
            throw new NotImplementedException();
        }

        public void UnregisterDeviceMessageHandler(int handlerId)
        {
            throw new NotImplementedException();
        }

        public void SubqueryDevice(QueryDeviceSelector requestedFields, QueryDeviceSelector fieldsToForceUpdate, Action<QueryDeviceResult> resultCallback)
        {
            throw new NotImplementedException();
        }

        #endregion


        /// <summary>
        /// Imported with AllowDefault, so this is null when no IChoiceSupplier is exported.
        /// </summary>
        private readonly IChoiceSupplier ChoiceSupplier;
        private float _operationProgress;

        public event PropertyChangedEventHandler PropertyChanged;

        private IPlatformDeviceService PlatformService;

        #region IDevice properties

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, including one that does not
        /// change the value.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            protected set
            {
                _isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            protected set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public string SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            protected set
            {
                _serialNumber = value;
                OnPropertyChanged("SerialNumber");

            }
        }

        /// <summary>
        /// Zero means no identified session: Identify sets it from the handshake, and a successful
        /// EndSession, DeviceConnect and DeviceDisconnect put it back to 0. EndSession and
        /// IdentifyAndGo branch on it being 0.
        /// </summary>
        public long TunerID
        {
            get;
            internal set;
        }

        public float OperationProgress
        {
            get
            {
                return _operationProgress;
            }
            internal set
            {
                _operationProgress = value;
                OnPropertyChanged("OperationProgress");
            }
        }

        /// <summary>
        /// Null while no device is attached; DeviceDisconnect sets it to null from the driver's
        /// callback, which can happen while an asynchronous step is still pending.
        /// </summary>
        public Devices.Communication.Interfaces.Protocol.IProtocol Proto
        {
            get
            {
                return _proto;
            }
            set
            {
                _proto = value;
                OnPropertyChanged("Proto");
            }
        }

        public IPlatformDeviceService PlatformServices
        {
            get
            {
                return PlatformService;
            }
        }

        #endregion

        private IEventAggregator Eventer;

        /// <summary>
        /// May be null; when set, its PlannedDisconnect flag decides whether DeviceDisconnect
        /// cancels the protocol, and Disconnector announces expected disconnects to it.
        /// </summary>
        internal IProgrammer Programmer { get; set; }

        private bool _isConnected;
        private string _name, _serialNumber;
        private IProtocol _proto;

        public event DeviceEventDelegate OnConnected;
        public event DeviceEventDelegate OnDisconnected;
        private event DeviceEventDelegate _onDiscovered;
        /// <summary>
        /// A subscriber added while a device is already connected is invoked at once with
        /// CONNECTED, before it is stored, so it does not miss a discovery that already happened;
        /// later discoveries reach it through CallDiscoverEvent.
        /// </summary>
        public event DeviceEventDelegate OnDiscovered
        {
            add
            {
                if (IsConnected)
                    value(ConnectionState.CONNECTED);

                _onDiscovered += value;
            }
            remove
            {
                _onDiscovered -= value;
            }
        }

        /// <summary>
        /// Guards Dispose so a second call does nothing.
        /// </summary>
        private bool Disposed;
        private ILog Log;

        private readonly ICipherFactory CipherFactory;
        private readonly IMessageLookup MessageLookup;
        private readonly IECUPIDSource ECUPidSource;
        private readonly IAsyncStub AsyncServices;
        private readonly IApplicationSettingsReader SettingsReader;
        private readonly IProcess ApplicationProcess;

        /// <summary>
        /// The cipher factory lookup sits outside the try, so a failure there fails construction.
        /// The other two lookups share one try: if the first throws, the second is not attempted
        /// and both fields stay null.
        /// </summary>
        [IOCConstructor]
        public DeviceWrapper(IEventAggregator eventAgg,
            [Import(AllowDefault = true)] IChoiceSupplier choiceSupplier,
            IAsyncStub asyncServices,
            ILog log,
            IApplicationSettingsReader settingsReader,
            IProcess process)
        {
            ApplicationProcess = process;
            var svcs = DILocator.Instance;
            AsyncServices = asyncServices;
            SettingsReader = settingsReader;
            ChoiceSupplier = choiceSupplier;
            Log = log;
            Eventer = eventAgg;
            CipherFactory = svcs.One<ICipherFactory>();

            try
            {
                MessageLookup = svcs.One<IMessageLookup>();
                ECUPidSource = svcs.One<IECUPIDSource>();
            }
            catch { }

            // From this point the driver can call DeviceConnect or DeviceDisconnect at any time,
            // possibly before construction finishes.
            CommunicationDriver.Init(DeviceConnect, DeviceDisconnect, Log, svcs);
            // Shuts the driver down when the application process exits, whatever the exit code.
            ApplicationProcess.OnExit((int r) => CommunicationDriver.Shutdown());
        }

        /// <summary>
        /// The protocol is cancelled and disposed only while connected; when no device is attached,
        /// DeviceDisconnect has already disposed and cleared it. Proto itself is not set to null
        /// here.
        /// </summary>
        public void Dispose()
        {
            if (!Disposed)
            {
                if (Proto != null && IsConnected)
                {
                    Proto.Cancel();
                    Proto.Dispose();
                }
                Disposed = true;
            }
        }

        /// <summary>
        /// Reports NotConnected synchronously when no device is attached; otherwise the result
        /// arrives later through the handshake callback.
        /// </summary>
        public void Identify(Action<DeviceResult> onIdentified)
        {
            if (!IsConnected)
                onIdentified(DeviceResult.NotConnected);
            else
            {
                // Built first but run only once Proto has a cipher, either straight away or from
                // the cipher factory callback below.
                Action nextStep = () =>
                    Devices.Communication.Selsania.Toolkit.ProtocolHandshakeExt.Handshake(Proto, Proto.Crypto,
                    (context) => {
                        // Any exception here, including one thrown by a PropertyChanged handler of
                        // the setters below, is logged and turned into CommError, so onIdentified
                        // is called once either way.
                        try
                        {
                            var result = context.BootloaderMode ? DeviceResult.DeviceIsInBootloader : DeviceResult.OK;
                            TunerID = context.TunerID;
                            Name = context.Proto.DeviceDetails.PrettyName;
                            // An empty pretty name falls back to the serial number, so Name is
                            // never left empty after a successful handshake.
                            if (string.IsNullOrEmpty(Name))
                                Name = context.Proto.DeviceDetails.SerialNumber.ToString();

                            SerialNumber = context.Proto.DeviceDetails.SerialNumber;
                            onIdentified(result);
                        }
                        catch (Exception x)
                        {
                            Log.ExceptionReport(x, String.Format("DeviceWrapper.Identify failed ({0})", x.Message));
                            onIdentified(DeviceResult.CommError);
                        }
                    }
                );

                // With no cipher, one is created asynchronously. The callback reads Proto again
                // because the device may have disconnected in the meantime, which is reported as
                // NotConnected.
                if (Proto.Crypto == null)
                {
                    CipherFactory.New(
                        crypto =>
                        {
                            var proto = Proto;
                            if (proto == null)
                            {
                                onIdentified(DeviceResult.NotConnected);
                            }
                            else
                            {
                                proto.Crypto = crypto;
                                nextStep();
                            }
                        }
                    );
                }
                else
                    nextStep();
            }
        }

        /// <summary>
        /// A TunerID of 0 means no session was opened by Identify, so OK is reported at once
        /// without talking to the device.
        /// </summary>
        public void EndSession(Action<DeviceResult> onSessionEnded)
        {
            if (TunerID != 0)
            {
                // Clearing the cipher makes the next Identify request a fresh one from
                // CipherFactory. Proto is then copied so the callback uses this protocol even if a
                // disconnect clears the property.
                Proto.Crypto = null;
                var proto = Proto;
                // Whether the device is a GUI device is derived from TunerID and passed on to the
                // reset step.
                bool gui = BootLoaderPacketParser.IsGuiDevice((int)TunerID);

                // Maps the reset result: SUCCESS zeroes TunerID, closes the channel and reports
                // OK; BOOT_MODE_DETECTED reports DeviceIsInBootloader; anything else reports
                // CommError and logs the enum name with underscores turned into spaces and lower
                // case. The finally calls onSessionEnded even if CloseChannel throws.
                DeviceProgrammer.ResetAndCloseDeviceBuildStep.ExecuteAsync(proto, gui, result =>  
                    {
                        var outcome = DeviceResult.OK;
                        try
                        {
                            if (result == DeviceProgrammer.ResetDeviceResult.SUCCESS)
                            {
                                TunerID = 0;
                                proto.CloseChannel();
                            }
                            else if (result == DeviceProgrammer.ResetDeviceResult.BOOT_MODE_DETECTED)
                            {
                                outcome = DeviceResult.DeviceIsInBootloader;
                            }
                            else 
                            {
                                outcome = DeviceResult.CommError;
                                Log.Warn("DeviceWrapper] Failed to reset device and end the I/O session! ({0})", 
                                    Enum.GetName(result.GetType(), result).Replace("_", " ").ToLower());
                            }
                        }
                        finally { onSessionEnded(outcome); }
                    },
                    null, Log
                );
            }
            else onSessionEnded(DeviceResult.OK);
        }

        /// <summary>
        /// Re-identifies first. A bootloader device goes straight to the recovery request; a normal
        /// one has its EEPROM read, its session ended, and the EEPROM image sent to the update
        /// check. Either way the finalizer re-identifies before updateHandler sees the list.
        /// </summary>
        public void CheckForUpdates(Action<System.Collections.Generic.List<DeviceUpdateItem>, Exception> updateHandler)
        {              
            IdentifyAndGo((bootloaderMessage, exception) =>
            {
                if (exception == null)
                {
                    // The cloud session is taken from the cipher now because EndSession, reached
                    // through Disconnector below, sets Proto.Crypto to null.
                    var cloud = ((ServiceCrypto.ServiceCrypt)Proto.Crypto).CloudSession;

                    // If in bootloader, we will shortcut all the way to the webservice API.
                    if (bootloaderMessage != null)
                        GetBootRecoveryUpdates(bootloaderMessage, cloud, CheckForUpdatesFinalizer(updateHandler));
                    else
                    {
                        // TunerID is narrowed to ushort for the EEPROM read, and Proto and its
                        // cipher are captured before the session is torn down.
                        var device = (ushort)TunerID;
                        var proto = Proto;
                        var implementation = Proto.Crypto;

                        // The EEPROM data is kept in the closure while Disconnector ends the
                        // session; only an OK from EndSession lets it be sent to the update
                        // service, otherwise updateHandler gets a null list and an exception.
                        ProtocolReadEepromExt.ReadEeprom(proto, device, implementation,
                            (ee) => Disconnector((result) =>
                                {
                                    if (result == DeviceResult.OK)
                                        GetRegularUpdates(cloud, ee, CheckForUpdatesFinalizer(updateHandler));
                                    else
                                        updateHandler(default(System.Collections.Generic.List<
                                            DeviceUpdateItem>), new Exception("CheckForUpdates[norm]: EndSession was not successful."));
                                }
                            )
                        );
                    }
                }
                else
                {
                    // Identification failures are passed through unchanged with a null list.
                    updateHandler(default(System.Collections.Generic.List<DeviceUpdateItem>), exception);
                }
            });
        }

        /// <summary>
        /// Posts the serial number and bootloader text as a URL-encoded form, each value escaped
        /// with WebUtility.UrlEncode, so a serial of "AB 12" is sent as "AB+12". Proto is read at
        /// call time, so it must still be set.
        /// </summary>
        private void GetBootRecoveryUpdates(string bootloaderMessage, Common.Interfaces.IIxravoCloudSession cloud, 
            Action<System.Collections.Generic.List<DeviceUpdateItem>, Exception> updateHandler)
        {
            cloud.JSON<System.Collections.Generic.List<DeviceUpdateItem>>(
                Devices.Communication.Toolkit.DeviceProgrammer.Configuration.UpdateServiceUrl(SettingsReader) + "Update/RecoverFromBootloader",
                "serial=" + System.Net.WebUtility.UrlEncode(Proto.DeviceDetails.SerialNumber) +
                               "&bootmessage=" + System.Net.WebUtility.UrlEncode(bootloaderMessage),
                            IxravoCloudSessionMimes.URLENCODED,
                            updateHandler);
        }

        /// <summary>
        /// A null result set becomes an empty list, so a successful reply always hands
        /// updateHandler a non-null list. Anything the JSON call or URL building throws
        /// synchronously is reported as a null list plus the exception.
        /// </summary>
        private void GetRegularUpdates(Common.Interfaces.IIxravoCloudSession cloud,
            Devices.Communication.Selsania.Toolkit.ProtocolReadEepromExt.ReadEepromContext eepromContext,
            Action<System.Collections.Generic.List<DeviceUpdateItem>, Exception> updateHandler)
        {
            try
            {
                cloud.JSON<System.Collections.Generic.List<DeviceUpdateItem>>(
                    Devices.Communication.Toolkit.DeviceProgrammer.Configuration.UpdateServiceUrl(SettingsReader) + "Update/CheckForUpdates",
                   "tunerid=" + eepromContext.TunerID + "&structure=" +
                                BinaryHelper.Base64URLEncode(eepromContext.RawData),
                                IxravoCloudSessionMimes.URLENCODED,
                                (resultSet, ex) => updateHandler(resultSet ?? new System.Collections.Generic.List<DeviceUpdateItem>(), ex)
                                );
            }
            catch (Exception ex)
            {
                updateHandler(null, ex);
            }            
        }

        /// <summary>
        /// On a successful cloud reply the device is identified again before the updates are
        /// delivered, since the regular path reset it through EndSession. Any identification error
        /// travels alongside the updates, and the bootloader message from that second
        /// identification is dropped. A cloud error skips re-identification.
        /// </summary>
        private Action<System.Collections.Generic.List<DeviceUpdateItem>, Exception> CheckForUpdatesFinalizer(Action<System.Collections.Generic.List<DeviceUpdateItem>, Exception> updateHandler)
        {
            return (updates, ex) =>
            {
                if (ex == null)                
                    IdentifyAndGo((s, excep) => updateHandler(updates, excep));
                else
                    updateHandler(updates, ex);
            };
        }

        /// <summary>
        /// Calls back with (bootloader message, null) when the device is in bootloader or was
        /// identified, and with (null, exception) otherwise. A NotConnected result hands the
        /// callback over to a reconnect waiter, which runs the whole procedure again on reconnect.
        /// </summary>
        private void IdentifyAndGo(Action<string, Exception> callback)
        {
            string bootloaderMessage = null;

            Identify(dr =>
            {
                bool waitingForReconnect = false;
                // A device that went away during the handshake (DeviceDisconnect cleared Proto) is
                // waited for as one that was not connected.
                var proto = Proto;
                if (dr == DeviceResult.CommError && proto == null)
                    dr = DeviceResult.NotConnected;
                if (dr == DeviceResult.CommError)
                {
                    // Sets the mode hint and blocks this callback's thread for one second before
                    // reading the most recent message. If that message is a bootloader message,
                    // its raw bytes decoded as UTF-8 become the bootloader message.
                    proto.ModeHint = 3;
                    System.Threading.Thread.Sleep(1000);
                    var m = proto.MostRecentMessage;

                    if (m != null && m is BootLoaderMessage)
                        bootloaderMessage = System.Text.Encoding.UTF8.GetString(m.RawContent);
                }
                else if (dr == DeviceResult.DeviceIsInBootloader)
                {
                    // Here the bootloader message comes from Proto's most recent message without
                    // checking its type.
                    bootloaderMessage = System.Text.Encoding.UTF8.GetString(Proto.MostRecentMessage.RawContent);
                }
                else if (dr == DeviceResult.NotConnected)
                {
                    // Reconnect is asynchronous; wait up to 5 seconds for the device to come back.
                    var reconnectWaiter = System.Reactive.Linq.Observable.FromEvent<ConnectionState>(h => this.OnConnected += h.Invoke, h => this.OnConnected -= h.Invoke).Select(r => DeviceResult.OK);

                    // Amb keeps whichever source produces first. A reconnect maps to OK, while the
                    // interval's first tick at five seconds maps to NotConnected.
                    var reconnectWaitDue = System.Reactive.Linq.Observable.Interval(new TimeSpan(0, 0, 0, 5)).Select(r => DeviceResult.NotConnected);

                    System.IDisposable waiterObserver = null;
                    // ObserveOn moves the reaction onto the task pool, off the thread that raised
                    // OnConnected. Disposing the subscription in finally detaches the OnConnected
                    // handler and stops the timer after the first value.
                    waiterObserver = System.Reactive.Linq.Observable.ObserveOn(System.Reactive.Linq.Observable.Amb(reconnectWaiter, reconnectWaitDue), System.Reactive.Concurrency.TaskPoolScheduler.Default).Subscribe(val =>
                    {
                        try
                        {
                            if (val == DeviceResult.NotConnected)
                                throw new Exception("Device did not reconnect after 5 sec. Failing");
                            else
                                IdentifyAndGo(callback);
                        }
                        catch (Exception ex)
                        {
                            // Covers both the five-second timeout and anything the retried
                            // identification throws synchronously.
                            callback(null, ex);
                        }
                        finally
                        {
                            waiterObserver.Dispose();
                        }
                    });
                    // The callback now belongs to the reconnect waiter, so the code below must not
                    // also invoke it.
                    waitingForReconnect = true;
                }

                if (!waitingForReconnect)
                {
                    // Resets the flag, so a later disconnect is treated as unplanned and
                    // DeviceDisconnect cancels the protocol.
                    if (Programmer != null)
                        Programmer.PlannedDisconnect = false;

                    try
                    {
                        // TunerID is still 0 without a bootloader message when the handshake did
                        // not identify the device, for example a CommError whose last message was
                        // not from the bootloader. The thrown exception is caught just below so it
                        // reaches the callback as (null, ex).
                        if (bootloaderMessage == null && TunerID == 0)
                        {
                            throw new Exception("Unable to communicate with your device. " +
                                   "\r\n\r\nPlease unplug your device and plug it back in.");
                        }
                        else                        
                            callback(bootloaderMessage, null);
                    }
                    catch (Exception ex)
                    {
                        callback(null, ex);
                    }
                }                    
            });
        }

        /// <summary>
        /// Raises OnConnected using a snapshot of the handler
        /// </summary>
        protected void CallConnectEvent(ConnectionState state)
        {
            var handler = this.OnConnected;
            if (handler != null)
                handler(state);
        }

        /// <summary>
        /// Raises OnDisconnected using a snapshot of the handler
        /// </summary>
        protected void CallDisconnectEvent(ConnectionState state)
        {
            var handler = this.OnDisconnected;
            if (handler != null)
                handler(state);
        }

        /// <summary>
        /// Copies the handler first, so a subscriber removed on another thread between the null
        /// check and the call cannot cause a null invocation.
        /// </summary>
        protected void OnPropertyChanged(string propName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propName));

        }

        /// <summary>
        /// Invoked only from the first-connect path of DeviceConnect, and always with CONNECTED.
        /// </summary>
        private void CallDiscoverEvent()
        {
            var handler = this._onDiscovered;
            if (handler != null)
                handler(ConnectionState.CONNECTED);
        }

        /// <summary>
        /// Disconnect from the device
        /// </summary>
        /// <returns>Device instance ID before disconnect</returns>
        private ushort Disconnector(Action<DeviceResult> followUp)
        {
            // Tells the programmer that a disconnect is expected within 2000 ms, because
            // EndSession resets the device and closes its channel.
            if (Programmer != null)
            {
                Programmer.AnticipateDisconnectForDuration(2000);
            }
            // Captured before EndSession, whose successful reset sets TunerID to 0.
            var currentDeviceId = (ushort)TunerID;
            this.EndSession(followUp);
            return currentDeviceId;
        }
        #region CommunicationDriver hooks
        /// <summary>
        /// Called by the communication driver when a device connects
        /// </summary>
        private void DeviceConnect(Devices.Communication.Interfaces.Protocol.IProtocol proto)
        {
            // Each connect replaces the protocol and zeroes TunerID, so a new Identify is needed
            // before EndSession or the update checks do any device work.
            Proto = proto;
            Proto.MaxMessagesPerCycle = 5;
            TunerID = 0;
            Name = proto.DeviceDetails.PrettyName;
            SerialNumber = proto.DeviceDetails.SerialNumber;

            // On the first connect, discovery subscribers run before IsConnected becomes true, and
            // OnConnected is raised last. That also wakes any IdentifyAndGo reconnect waiter.
            if (!IsConnected)
            {
                try
                {
                    CallDiscoverEvent();
                    IsConnected = true;
                    OnPropertyChanged("AutoLog");
                    Proto.ToggleLowLevelLogging(true, true);

                    CallConnectEvent(ConnectionState.CONNECTED);
                }
                catch (Exception x)
                {
                    // Any failure while announcing the connection leaves the device marked
                    // disconnected but keeps Proto set, publishes a message through the event
                    // aggregator and skips OnConnected.
                    Log.ExceptionReport(x);
                    IsConnected = false;
                    this.Eventer.GetEvent<PublishOutputEvent>().Publish("Ixravo Cloud services are not available.  Cannot handshake with device.");
                    return;
                }
            }
            else
            {
                // A connect while already connected still raises OnConnected, with
                // ALREADY_CONNECTED; a pending reconnect waiter treats any OnConnected value as a
                // successful reconnect.
                CallConnectEvent(ConnectionState.ALREADY_CONNECTED);
            }
        }

        /// <summary>
        /// Called by the communication driver when a device disconnects
        /// </summary>
        private void DeviceDisconnect(Devices.Communication.Interfaces.Protocol.IProtocol proto)
        {
            // In-flight protocol work is cancelled unless a programmer marked this disconnect as
            // planned.
            if (Programmer == null || !Programmer.PlannedDisconnect)
                proto.Cancel();

            // The connection flag is cleared before the protocol is disposed and Proto set to
            // null, then TunerID is zeroed so EndSession has nothing left to end.
            IsConnected = false;

            proto.Dispose();
            Proto = null;
            TunerID = 0;

            // Subscribers always receive CONNECTED as the state argument here.
            CallDisconnectEvent(ConnectionState.CONNECTED);
        }
        #endregion
    }
}
