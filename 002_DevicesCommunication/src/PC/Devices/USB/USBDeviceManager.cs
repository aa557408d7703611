using System.IO;
using Devices.Communication.Devices;
using Devices.Communication.Interfaces.Devices;
using System.Collections.Generic;
using FTD2XX_NET;
using System;
using System.Linq;
using System.Threading;
using Common;
using Common.Interfaces;
using System.ComponentModel.Composition;
using Devices.Communication.Interfaces.Protocol;
using Common.Extensions;


namespace Devices.Communication.PC.Devices.USB
{
    /// <summary>
    /// Manages connections and disconnections of FTDI devices
    /// Generates (connect, disconnect) and (connect, reinstate, disconnect)
    /// callbacks on the device "spine" for the device manager interface
    /// </summary>
    [Export(typeof(IDeviceManager))]
    public class USBDeviceManager : IDeviceManager, IDisposable, IDeviceFeedbackReceiver
    {
        #region FTDI devices
        /// <summary>
        /// Guards lastKnownIDevices and its contents. Callbacks to listeners are always made after
        /// this lock is released, so a listener may re-enter this manager without deadlocking.
        /// </summary>
        private readonly object lastKnownLock = new object();
        #endregion

        #region Config

        /// <summary>
        /// Controls whether devices without a valid serial number are admitted to the spine.
        /// A device such as a PCProg or HIT55 programmer will be inaccessible if this
        /// is set to true, while a proof mass that has not been programmed yet will be inaccessible
        /// if this is set to false.
        /// </summary>
        private const bool CheckSerialNumber = true;
        /// <summary>
        /// Upper bound on the wait between polls. A Signal() wakes the thread sooner, so this only
        /// sets the latency for devices nobody signalled about.
        /// </summary>
        private const int PollMilliseconds = 1000;

        #endregion
        #region Private fields
        /// <summary>
        /// Signals the polling thread to refresh the device list
        /// </summary>
        private IBlockingSignaller RefreshEvent;
        
        /// <summary>
        /// Polls for new USB devices
        /// </summary>
        private Thread workerThread;

        /// <summary>
        /// Has the polling thread been asked to stop?
        /// </summary>
        private volatile bool Stopping;

        /// <summary>
        /// Should the next poll refresh the device list even without a signal?
        /// </summary>
        private volatile bool LazyRefresh;

        /// <summary>
        /// Need to know who to talk to
        /// </summary>
        private ILog log;

        /// <summary>
        /// API to get device information from FTDI on Windows
        /// </summary>
        private FTDI ftdi;

        /// <summary>
        /// Contains instances of devices handled by this manager
        /// </summary>
        private List<DeviceContainer> lastKnownIDevices;

        /// <summary>
        /// For testing
        /// </summary>
        public List<FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE> newestDeviceNodes;

        /// <summary>
        /// Detect new devices on WPF
        /// </summary>
        private NewDeviceDetectorWPF WpfDetector;

        /// <summary>
        /// Tells a device manager who is listening for devices to instantiate one
        /// </summary>
        private Action<DeviceContainer> ConnectCallback;

        /// <summary>
        /// Tells a device manager who is listening for devices to dismantle one
        /// </summary>
        private Action<DeviceContainer> DisconnectCallback;

        #endregion

        /// <summary>
        /// Holds the protocols of disconnected devices so they can be reinstated
        /// </summary>
        private DeviceGraveyard Graveyard;

        /// <summary>
        /// Gets the running state of the device manager.
        /// </summary>
        /// <value>The running state.</value>
        public RunningStates RunningState { get; private set; }

        /// <summary>
        /// Gets or sets the log.
        /// </summary>
        /// <value>The log.</value>
        public ILog Log
        {
            get { return log; }
            set { log = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        [ImportingConstructor]
        public USBDeviceManager(ILog log)
        {
            Log = log;
            LazyRefresh = false;
            RefreshEvent = DILocator.Instance.New<IBlockingSignaller>();
            RunningState = RunningStates.Stopped;
            ftdi = new FTDI();
            lastKnownIDevices = new List<DeviceContainer>();
        }

        /// <summary>
        /// Starts device detection.  Can be stopped with Stop(), but cannot restart.
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            if (RunningState == RunningStates.Running) return false;

            //Start device detection on WPF
            WpfDetector = new NewDeviceDetectorWPF(this, Log);

            //Ensure the thread immediately picks up all the devices present at boot
            LazyRefresh = true;
            RunningState = RunningStates.Running;

            //This thread is the polling thread.
            workerThread = new Thread(DetectDevicesThreadProc);
            workerThread.Name = "DeviceDiscovery";
            workerThread.Start();
            return true;
        }

        public void RemoveDevice(IDeviceDetails byDetails)
        {
            DeviceContainer dev = null;
            lock(lastKnownLock)
            {
                // Matches on serial number alone. If two containers share a serial, only the first
                // one found is removed.
                dev = lastKnownIDevices.Where(i => i.Observer.Details.SerialNumber == byDetails.SerialNumber).FirstOrDefault();
                if (dev != null)
                {
                    dev.Data.Close();
                    lastKnownIDevices.Remove(dev);
                }
            }
            if (dev != null)
            {
                // Runs outside the lock so a listener that calls back into this manager cannot
                // deadlock on lastKnownLock.
                DisconnectCallback?.Invoke(dev);
            }
        }

        /// <summary>
        /// From another thread, signal the device detection thread to end.
        /// </summary>
        public bool Stop()
        {
            Log.Diag("Device.Connections", "DeviceManager.Stop");
            if (RunningState == RunningStates.Stopped)
            {
                return false;
            }

            WpfDetector.Dispose();

            // Stopping is set before the signal so the woken thread sees it at its post-wait check
            // and leaves the loop.
            var joinsTime = LogExecutionTime.For(() =>
            {
                Stopping = true;
                RefreshEvent.Signal();
                // When Stop() runs on the polling thread itself, the join is skipped, because that
                // thread would otherwise wait on itself forever.
                if(Thread.CurrentThread != workerThread)
                    while(!workerThread.Join(100))
                        Thread.Yield();
            });
            Log.Diag("Device.Connections", "Device thread join() took {0:F6} seconds", joinsTime.TotalSeconds);

            //Release the device graveyard (it holds references to devices so they can be resurrected)
            //once the polling thread, which ticks it and tracks protocols in it, has ended
            Graveyard?.Dispose();

            //Close all devices
            lock(lastKnownLock)
            {
                foreach (var cont in lastKnownIDevices)
                {
                    // Only open configurators have their data closed. Every container is dropped
                    // from the list either way.
                    if (cont.Configurator.IsOpen)
                    {
                        var dev = cont.Observer.Details;
                        var devName = dev == null ? "Anonymous device" : string.Format("Device {0} (IDString={1})", dev.PrettyName, dev.DeviceID);
                        Log.Diag("Device.Connections", "{0} close took {1:F6} seconds", devName, LogExecutionTime.For(() => cont.Data.Close()).TotalSeconds);
                    }
                }
                lastKnownIDevices.Clear();
            }

            return true;
        }

        /// <summary>
        /// Enables other threads or GUIs to cause an immediate refresh of the device list.
        /// </summary>
        public void ScheduleDeviceScan()
        {
            RefreshEvent.Signal();
        }

        /// <summary>
        /// Provides feedback that something weird happened to a device.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="failType"></param>
        public void LogFailure(Stream stream, IDeviceDetails device, FailTypes failType)
        {
            Log.Warn(string.Format("DeviceManager: {0} for device {1} (IDString={2})", failType.ToString(), device.PrettyName, device.DeviceID));
        }

        /// <summary>
        /// Lists new and removed devices, and system devices that are unchanged, in the log
        /// </summary>
        /// <param name="newDeviceList"></param>
        /// <param name="common"></param>
        /// <param name="mid"></param>
        private void LogDeviceChanges(List<FTDI.FT_DEVICE_INFO_NODE> newDeviceList, List<FTDI.FT_DEVICE_INFO_NODE> common, Func<FTDI.FT_DEVICE_INFO_NODE, string> mid)
        {
            Action<FTDI.FT_DEVICE_INFO_NODE> LogDevice = delegate (FTDI.FT_DEVICE_INFO_NODE n)
            {
                Log.Diag("Device.Connections", "Device: {0}, VID {1:X}, PID {2:X}, Location {3}, SN {4}, unique ID: {5}", n.Description, FtdiDeviceStream.GetVID(n.ID), FtdiDeviceStream.GetPID(n.ID), n.LocId, n.SerialNumber, mid(n));
            };

            Log.Diag("Device.Connections", "DeviceManager] Device changes detected.{0}", Environment.NewLine);

            Log.Diag("Device.Connections", "LastKnownIDevices:{0}==========", Environment.NewLine);
            // Every container here was built by DetectNewConnections around a SeekBufferingStream,
            // so AsFtdi does not return null for them.
            var lastKnownFtdiNodes = lastKnownIDevices.Select(r => AsFtdi(r).FtdiNode).ToList();
            lastKnownFtdiNodes.Sort((a, b) => a.SerialNumber.CompareTo(b.SerialNumber));
            foreach (var dev in lastKnownFtdiNodes)
                LogDevice(dev);

            Log.Diag("Device.Connections", "NewDeviceList:{0}==========", Environment.NewLine);
            // Sorting changes the caller's list in place. Reconciliation only tests membership, so
            // the new order does not matter to it.
            newDeviceList.Sort((a, b) => a.SerialNumber.CompareTo(b.SerialNumber));
            newDeviceList.ForEach(LogDevice);

            Log.Diag("Device.Connections", "Intersection of the two lists (devices that neither connected nor disconnected):{0}==========", Environment.NewLine);
            common.Sort((a, b) => a.SerialNumber.CompareTo(b.SerialNumber));
            common.ForEach(LogDevice);
        }


        /// <summary>
        /// Checks the latest device nodes against the last device nodes, looking for changes.
        /// </summary>
        private void ReconcileFTDIDeviceChanges(List<FTDI.FT_DEVICE_INFO_NODE> newDeviceList)
        {
            List<FTDI.FT_DEVICE_INFO_NODE> common = null;
            Func<FTDI.FT_DEVICE_INFO_NODE, string> mid = FtdiDeviceStream.MakeIDString;
            lock (lastKnownLock)
            {
                // A node of unknown type or with a blank description forces another refresh on the
                // next poll, even without a signal. Such nodes are also refused in
                // DetectNewConnections, so they get another chance on that later pass.
                if (newDeviceList.Any(node => node.Type == FTDI.FT_DEVICE.FT_DEVICE_UNKNOWN || !HasDescription(node)))
                    LazyRefresh = true;

                // The devices present both before and now, matched by the MakeIDString key.
                // Everything known but not in this list is treated as removed, and everything new
                // but not in it as added.
                common = newDeviceList.Where(d => lastKnownIDevices.Any(dev => mid(AsFtdi(dev).FtdiNode) == mid(d))).ToList();
            }


            //Remove all devices that were disconnected
            DetectRemovedConnections(common, mid);

            //Add all new connections
            DetectNewConnections(newDeviceList, common, mid);
        }

        /// <summary>
        /// True when the node's description has any non-whitespace text.
        /// </summary>
        private static bool HasDescription(FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE node)
        {
            return !string.IsNullOrWhiteSpace(node.Description);
        }

        /// <summary>
        /// Determine which devices were removed and close them.
        /// </summary>
        /// <param name="common"></param>
        /// <param name="mid"></param>
        private void DetectRemovedConnections(List<FTDI.FT_DEVICE_INFO_NODE> common, Func<FTDI.FT_DEVICE_INFO_NODE, string> mid)
        {
            //Devices to close should be tracked seperately from changes due to potential for reentrance/exceptions
            var devicesToClose = new List<DeviceContainer>();
            lock (lastKnownLock)
            {
                string lastDisconnections = string.Empty;
                //Loop through all active devices.  the reverse is because removing them from the enumerated list
                //creates a risk
                for (var i = lastKnownIDevices.Count - 1; i >= 0; i--)
                {
                    var node = AsFtdi(lastKnownIDevices[i]).FtdiNode;
                    if (!common.Any(n => mid(n) == mid(node)))
                    {
                        lastDisconnections += string.Format("{0}, VID {1:X}, PID {2:X}, Location {3}, SN {4}, unique ID: {5}{6}", node.Description, FtdiDeviceStream.GetVID(node.ID), FtdiDeviceStream.GetPID(node.ID), node.LocId, node.SerialNumber, mid(node), Environment.NewLine);
                        //This must occur now, before outside actors
                        lastKnownIDevices[i].Data.Close();

                        devicesToClose.Add(lastKnownIDevices[i]);
                        lastKnownIDevices.RemoveAt(i);
                    }
                }
                if (lastDisconnections.Length > 0)
                {
                    Log.Diag("Device.Connections", "Disconnected:{0}{1}", Environment.NewLine, lastDisconnections);
                }
            }

            //Now call back any external actors.  In particular, GetStream in the DeviceMgr code adds disappeared
            //devices to a graveyard, making this order quite important.
            foreach (var oldDev in devicesToClose)
            {
                //Externals get confused if we close the IDevice before calling DisconnectCallback, e.g. because
                //the stream object is no longer functional and has nulled its collection of delegates.  In particular
                //the PreemptWriter struggles, but only in the kind of low-frequency case that touches devices
                //that don't implement IWriterdownerWithPriority so it is tough to track it down.  Fortunately the
                //device should be responsible for endurance of closures (through repeated calls to Close()) and the
                //externals get a second chance.  So we close the port first then call DisconnectCallback, then close again
                // The disconnect callback files the protocol it returns in the graveyard. That
                // lets a device that comes back within the graveyard's lifetime be reinstated.
                DisconnectCallback(oldDev);
                oldDev.Data.Dispose();                
            }
            // The list is local, so clearing it only releases its references early.
            devicesToClose.Clear();
        }


        /// <summary>
        /// Determine which devices were added and open them.
        /// </summary>
        /// <param name="newDeviceList"></param>
        /// <param name="common"></param>
        /// <param name="mid"></param>
        private void DetectNewConnections(List<FTDI.FT_DEVICE_INFO_NODE> newDeviceList, List<FTDI.FT_DEVICE_INFO_NODE> common, Func<FTDI.FT_DEVICE_INFO_NODE, string> mid)
        {
            string lastConnections = string.Empty;
            var devicesToOpen = new List<DeviceContainer>();
            lock (lastKnownLock)
            {
                foreach (var node in newDeviceList)
                {
                    // A node is admitted only if it is new, has a non-blank description and has a
                    // non-zero ID. A refused node is neither opened nor tracked, so it is
                    // considered again on every later pass.
                    if (!common.Any(n => mid(n) == mid(node)) && HasDescription(node) && node.ID != 0)
                    {
                        //Keep track of changes to log them all
                        lastConnections += string.Format("{0}, VID {1:X}, PID {2:X}, Location {3}, SN {4}, unique ID: {5}{6}", node.Description, FtdiDeviceStream.GetVID(node.ID), FtdiDeviceStream.GetPID(node.ID), node.LocId, node.SerialNumber, mid(node), Environment.NewLine);
                        //Add appropriate entry to device list and grow the list
                        var observer = new FtdiDeviceObserver();
                        // Each device gets its own FTDI handle object, separate from the shared
                        // one used for enumeration.
                        var strm = new FtdiDeviceStream(observer, new FTDI(), node, Log)
                        {
                            Feedback = this
                        };
                        // The observer and the stream refer to each other, so Details can only be
                        // assigned after the stream exists.
                        observer.Details = strm;
                        // The raw stream is wrapped in a read buffer of 16384 bytes. AsFtdi
                        // depends on this wrapper being a SeekBufferingStream.
                        var buffered = new SeekBufferingStream(strm, 16384); //increased from 4K to 16K
                        var cont = new DeviceContainer(buffered, observer, strm);
                        //This should be added after the log diags above, so that "devices" in the log appear in pre-callback state
                        //Pre-callback state need not be master ("truth from first principles"), but the log stays more useful in 
                        //bug hunts if it sticks to pre-callback state.
                        devicesToOpen.Add(cont);
                        lastKnownIDevices.Add(cont);
                    }
                }
            }


            //Now make callbacks
            foreach (var newDev in devicesToOpen)
            {
                // Called outside the lock. ConnectCallback may resurrect an old protocol from the
                // graveyard instead of creating a new one.
                ConnectCallback(newDev);
            }

            //Log about the connections
            if (lastConnections.Length > 0)
            {
                Log.Diag("Device.Connections", "Connected:{0}{1}", Environment.NewLine, lastConnections);
            }
        }

        /// <summary>
        /// Obtain the descriptors for all extant FTDI devices
        /// </summary>
        /// <returns></returns>
        private List<FTDI.FT_DEVICE_INFO_NODE> RefreshFtdiDevices()
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OTHER_ERROR;
            UInt32 ftdiDeviceCount = 0;

            // Determine the number of FTDI devices connected to the machine
            ftStatus = ftdi.GetNumberOfDevices(ref ftdiDeviceCount);

            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                List<FTDI.FT_DEVICE_INFO_NODE> newDeviceList = null;
                if (ftdiDeviceCount > 0)
                {
                    // The array has one more slot than the reported count. Slots the driver leaves
                    // empty are null and are filtered out below.
                    var devInfo = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount + 1];

                    // Populate our device list
                    ftStatus = ftdi.GetDeviceList(devInfo);
                    if (ftStatus == FTDI.FT_STATUS.FT_OK)
                    {
                        newDeviceList = devInfo.Where(n => n != null).ToList();
                    }
                }
                else
                {
                    //No device added for Windows Simulator builds but it happens to help/at least not hurt 
                    //the unit tests (which compile that build).
                    newDeviceList = new List<FTDI.FT_DEVICE_INFO_NODE>();
                }
                return newDeviceList;
            }
            // A null result means the driver call failed, which is different from an empty list.
            // Callers then skip reconciliation rather than treating every device as removed.
            return null;
        }

        /// <summary>
        /// Windows xp thread proc - detect new and removed USB devices.
        /// </summary>
        private void DetectDevicesThreadProc()
        {
            RunningState = RunningStates.Running;

            while (!Stopping)
            {
                //Wait for a signal that will never come.  In this way, the poll/refresh
                //can be kicked to occur at any time from another thread.  Polling is still
                //necessary because there are no callbacks in FTDI API
                bool signalled = RefreshEvent.WaitForSignal(PollMilliseconds);
                // Reset happens right after the wait, so a signal that arrives during the
                // reconcile below still triggers the next pass.
                RefreshEvent.Reset();
                // Checked again after waking, because Stop() signals the thread in order to end
                // it.
                if (Stopping) break;

                // Age the graveyard
                Graveyard?.Tick();

                if (signalled || LazyRefresh)
                {
                    if (LazyRefresh)
                    {
                        Log.Diag("Device.Connections", "Lazy Device Refresh beginning");
                    }
                    // Cleared before the refresh, so a LazyRefresh set during reconciliation
                    // survives to the next loop.
                    LazyRefresh = false;
                    var newFtdiDevices = RefreshFtdiDevices();
                    if (newFtdiDevices != null)
                        ReconcileFTDIDeviceChanges(newFtdiDevices);

                    //For testing
                    newestDeviceNodes = newFtdiDevices;
                }
            }

            RunningState = RunningStates.Stopped;
        }

        private FtdiDeviceStream AsFtdi(DeviceContainer dc)
        {
            var buffered = dc.Data as SeekBufferingStream;
            if (buffered != null)
                return (FtdiDeviceStream)buffered.PipedStream;
            return null;
        }

        public void Dispose()
        {
            Stop();
        }

        public bool GetStream(Action<DeviceContainer> connectCallback,
                              Action<IProtocol> reinstateCallback, 
                              Func<DeviceContainer, IProtocol> disconnectCallback, 
                              Action<IProtocol, DeviceContainer> reattachCallback)
        {
            // A driver failure here makes GetStream return false before any callbacks or the
            // graveyard are set up.
            var ftdiDevices = RefreshFtdiDevices();
            if (ftdiDevices == null)
            {
                return false;
            }

            //Stream creation callbacks.  First, the connectCallback is called and used to create the protocol even for reinstated protocols.
            //Second, reinstateCallback is called that will change the protocol ref to the old one.  The protocol you created is discarded at this point.
            ConnectCallback = (dev =>
            {
                // The protocol is first sought in the graveyard. Only when none is found does
                // connectCallback build a new one.
                var proto = Graveyard.Resurrect(dev.Data, dev.Observer, dev.Configurator);
                //Rehoming upon reinstating is desired most of the time but not
                //in situations of intended, e.g., 
                //intentional USB port-hopping while using purchase wizard
                //and would otherwise engender very bad controller crashes
                if(proto != null)
                {
                    reinstateCallback(proto);
                }
                else
                { 
                    connectCallback(dev);
                }
            });

            //In either case, disconnectCallback constructs the protocol for X-device disconnection.  In the normal case, the protocol discovers itself lost (explicit or timeout)
            //and the object decides that there is no reinstatement.  In the special case (thawable) we use the return value to track the disconnection to ensure correct
            //reinstatement.
            DisconnectCallback = (dev =>
            {
                //Take care to store the protocol before overwriting the port with null, in the graveyard
                Graveyard.Track(disconnectCallback(dev));
            });
            // Each GetStream call replaces the graveyard, so protocols tracked by an earlier one
            // can no longer be resurrected.
            Graveyard = new DeviceGraveyard(45, reattachCallback, Log);

            //The DeviceMgr is already running, so just return
            if (RunningState == RunningStates.Running)
            {
                return true;
            }

            return Start();
        }


        public bool IsFrozen(IProtocol proto)
        {
            // A protocol counts as frozen while the graveyard still holds it.
            return Graveyard != null && Graveyard.Contains(proto);
        }


        public void PromptToConnect(DeviceClasses which)
        {
            // The device class is not used. Any prompt simply triggers an immediate rescan.
            ScheduleDeviceScan();
        }
    }
}
