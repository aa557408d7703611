using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Common;
using Common.Interfaces;
using Devices.Common.Interfaces;
using Devices.Communication;
using Devices.Communication.Devices;
using Devices.Communication.Interfaces.Protocol;
using TunerSimulator;
using UpdateService;
using Xunit;

namespace Tests.Tuners
{
    /// <summary>
    /// The tests that talk to simulated tuners share one fixture and run one after another.
    /// </summary>
    [CollectionDefinition(Name)]
    public class TunerCollection : ICollectionFixture<TunerFixture>
    {
        public const string Name = "Simulated tuners";
    }

    /// <summary>
    /// The one driver session of the test run (CommunicationDriver allows one per process): the
    /// update service stand-in, the simulated tuners the FTDI stand-in lists (FTDI_SIMULATOR),
    /// and CommunicationDriver.Init, whose callbacks do with each protocol what DeviceWrapper
    /// does. The program finds the service through its own settings reader: the fixture saves
    /// DeviceProgrammer_UpdateServiceUrl (the service's port is free at start) with the
    /// program's settings writer, and tests/App.config leaves that key out.
    /// </summary>
    public class TunerFixture : IDisposable
    {
        public const ushort TunerId = 0x1180;
        public const string Secret = "secret";

        public readonly UpdateServiceHost Service;
        private readonly ConcurrentDictionary<string, SimulatedTuner> Tuners = new ConcurrentDictionary<string, SimulatedTuner>();
        private readonly ConcurrentDictionary<string, IProtocol> Connected = new ConcurrentDictionary<string, IProtocol>();

        public TunerFixture()
        {
            Service = new UpdateServiceHost(new Dictionary<ushort, string> { { TunerId, Secret } });
            Service.Start();
            TestContainer.DI.One<IApplicationSettingsWriter>().SaveSetting("DeviceProgrammer_UpdateServiceUrl", Service.BaseUrl);
            Listen();
        }

        private void Listen()
        {
            CommunicationDriver.Init(
                proto =>
                {
                    if (proto.DeviceDetails.SerialNumber == DeviceSerial && DeviceConnect != null)
                        DeviceConnect(proto);
                    else
                        proto.MaxMessagesPerCycle = 5;
                    Connected[proto.DeviceDetails.SerialNumber] = proto;
                },
                proto =>
                {
                    IProtocol gone;
                    if (proto.DeviceDetails.SerialNumber == DeviceSerial && DeviceDisconnect != null)
                        DeviceDisconnect(proto);
                    else
                    {
                        proto.Cancel();
                        proto.Dispose();
                    }
                    Connected.TryRemove(proto.DeviceDetails.SerialNumber, out gone);
                },
                NullLog.Default, TestContainer.DI);
        }

        /// <summary>The tuner that the program's device, DeviceWrapper, is given.</summary>
        public const string DeviceSerial = "TS000090";
        private IDevice device;
        private Action<IProtocol> DeviceConnect, DeviceDisconnect;

        /// <summary>
        /// DeviceWrapper, as ModuleInit takes it from the container, with the tuner DeviceSerial
        /// connected. Its constructor starts the driver session with its hooks DeviceConnect and
        /// DeviceDisconnect; the fixture keeps the session for all its tuners, and hands those
        /// hooks the protocol of that tuner as the driver makes it (the program has one device).
        /// </summary>
        public IDevice Device()
        {
            lock (Tuners)
                if (device == null)
                {
                    var selector = TestContainer.DI.One<refselector<IDevice>>();
                    selector.Selector = "DeviceWrapper";
                    device = +selector;
                    DeviceConnect = Hook("DeviceConnect");
                    DeviceDisconnect = Hook("DeviceDisconnect");
                    Listen();
                    // The program's device takes as long as a real one to reboot: DeviceWrapper's
                    // jobs run across those reboots. 2.5 s, longer than the 2 s the handshake waits
                    // before it writes, so that write does not race the device's return.
                    Tuner(DeviceSerial).RebootMilliseconds = 2500;
                }
            Assert.True(Until(() => device.IsConnected), "The device did not connect");
            return device;
        }

        private Action<IProtocol> Hook(string name)
        {
            var method = device.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return (Action<IProtocol>)Delegate.CreateDelegate(typeof(Action<IProtocol>), device, method);
        }

        /// <summary>
        /// The tuner of this serial number, plugged in at its first use with tuner id 0x1180 and
        /// the given secret (the service holds Secret), rebooting in 300 ms.
        /// </summary>
        public SimulatedTuner Tuner(string serial, string secret = Secret)
        {
            return Tuners.GetOrAdd(serial, _ =>
            {
                var tuner = new SimulatedTuner(TunerId, serial, "2.50", secret) { RebootMilliseconds = 300 };
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Environment.SetEnvironmentVariable("FTDI_SIMULATOR", string.Join(";", Tuners.Values.Select(t => t.Endpoint).Concat(new[] { "127.0.0.1:" + port })));
                // The system's notice of a device change, which the program's device detector
                // passes on as a scan (the detector has no window to hear it under Mono).
                tuner.PresenceChanged += () => CommunicationDriver.PromptToConnect(DeviceClasses.BT_SPP);
                tuner.Start(port);
                return tuner;
            });
        }

        /// <summary>
        /// The protocol of the tuner, once it is connected with its channel open.
        /// </summary>
        public IProtocol Protocol(string serial, string secret = Secret)
        {
            Tuner(serial, secret);
            IProtocol proto = null;
            Assert.True(Until(() => Connected.TryGetValue(serial, out proto)), "Tuner " + serial + " did not connect");
            return proto;
        }

        /// <summary>
        /// Unplugs the tuner and waits until the program has let its protocol go.
        /// </summary>
        public void Unplug(string serial)
        {
            Tuner(serial).Stop();
            Assert.True(Until(() => !Connected.ContainsKey(serial)), "Tuner " + serial + " did not disconnect");
        }

        /// <summary>
        /// Unplugs the tuner and plugs it in again: it powers on afresh, locked, and the program
        /// gets its protocol back (the graveyard keeps it).
        /// </summary>
        public IProtocol Replug(string serial)
        {
            Unplug(serial);
            Tuner(serial).Start();
            return Protocol(serial);
        }

        /// <summary>
        /// Waits up to 5 s for the condition.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            return SpinWait.SpinUntil(() =>
            {
                if (condition())
                    return true;
                Thread.Sleep(20);
                return false;
            }, milliseconds);
        }

        public void Dispose()
        {
            CommunicationDriver.Shutdown();
            foreach (var tuner in Tuners.Values)
                tuner.Stop();
            Service.Stop();
            Environment.SetEnvironmentVariable("FTDI_SIMULATOR", null);
        }
    }
}
