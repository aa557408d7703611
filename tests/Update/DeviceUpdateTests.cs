using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Common.Interfaces;
using Devices.Common.Interfaces;
using Devices.Common.Models;
using Devices.Communication.Selsania.Toolkit.DeviceProgrammer;
using Devices.Communication.Toolkit.DeviceProgrammer;
using DevicesModule;
using DevicesModule.Models;
using Tests.Tuners;
using TunerSimulator;
using UpdateService;
using Xunit;

namespace Tests.Update
{
    /// <summary>
    /// DevicesModule's jobs through DeviceWrapper as ModuleInit takes it from the container, and
    /// VigilanteProgrammer as UpdateDeviceViewModel creates and drives it (the view model is
    /// WPF), against the simulated tuner and the update service stand-in.
    /// </summary>
    [Collection(TunerCollection.Name)]
    public class DeviceUpdateTests
    {
        private const ushort FileId = 7;
        private readonly TunerFixture Tuners;
        private readonly IDevice Device;
        private readonly SimulatedTuner Tuner;

        public DeviceUpdateTests(TunerFixture tuners)
        {
            Tuners = tuners;
            Device = tuners.Device();
            Tuner = tuners.Tuner(TunerFixture.DeviceSerial);
        }

        [Fact]
        public void TheDeviceConnectsAndIsIdentified()
        {
            DeviceResult identified = DeviceResult.CommError;
            Assert.True(Await(done => Device.Identify(result => { identified = result; done(); })));

            Assert.Equal(DeviceResult.OK, identified);
            Assert.Equal("USB Tuner", Device.Name);
            Assert.Equal(TunerFixture.DeviceSerial, Device.SerialNumber);
            Assert.Equal(TunerFixture.TunerId, Device.TunerID);
        }

        [Fact]
        public void AnUpdateRunsTheStepsOfTheServicesListToSuccessAndTheTunerReportsTheNewFirmware()
        {
            var release = NewRelease();
            using (var update = new Update(Device))
            {
                Assert.True(update.AwaitPause(), "The update did not wait for the user's consent");
                // One step for each item of CheckForUpdates' list: the EEPROM, the file, the firmware.
                Assert.Equal(new[] { typeof(BurnEepromBuildStep), typeof(BurnFileBuildStep), typeof(BurnFirmwareBuildStep) },
                    update.Added.Select(step => step.GetType()));
                Assert.Equal(release.Files[FileId], ((BurnFileBuildStep)update.Added[1]).Data);
                Assert.Equal("Updating the firmware to " + release.Version, update.Added[2].Name);
                Assert.Equal(release.Version, update.Programmer.FirmwareVersion);
                Assert.Equal(TunerFixture.DeviceSerial, update.Programmer.Serial);

                // The pause ended the session, and the tuner reboots; the user takes longer to read
                // the offer and press Update.
                Assert.True(TunerFixture.Until(() => !Tuner.IsPresent) && TunerFixture.Until(() => Tuner.IsPresent && Device.IsConnected));
                update.Programmer.ResumeUpdate();
                Assert.Null(update.Outcome());
            }
            Assert.Equal(release.Version, Tuner.FirmwareVersion);
            Assert.Equal(release.Version, Encoding.ASCII.GetString(Tuner.Eeprom, 18, 4));
            Assert.Equal(release.Calibration, Tuner.Eeprom.Skip(UpdateServiceHost.CalibrationOffset).Take(release.Calibration.Length));
            Assert.Equal(release.Files[FileId], Tuner.Files[FileId]);
            Assert.Equal(TunerMode.Gui, Tuner.Mode);
        }

        [Fact]
        public void AnUpdateThatPausesAgainResumesAgain()
        {
            // A calibration of its own, so that the tests that follow still have theirs to write.
            var release = NewRelease();
            release.Calibration = Encoding.ASCII.GetBytes("calibration asked for twice");
            var paused = 0;
            using (var update = new Update(Device))
            {
                update.Programmer.UpdatePaused += running => { if (!running) paused++; };
                Assert.True(update.AwaitPause(), "The update did not wait for the user's consent");
                // The EEPROM step pauses the update after it (PauseProgramming), and the user is
                // asked again before the next write.
                update.Added[0].PauseProgramming = true;
                Assert.True(TunerFixture.Until(() => !Tuner.IsPresent) && TunerFixture.Until(() => Tuner.IsPresent && Device.IsConnected));
                update.Programmer.ResumeUpdate();

                Assert.True(TunerFixture.Until(() => paused == 2 && !Tuner.IsPresent, 30000), "The update did not pause after the EEPROM");
                Assert.True(TunerFixture.Until(() => Tuner.IsPresent && Device.IsConnected));
                update.Programmer.ResumeUpdate();
                // The update goes on with the file; the user cancels once the tuner is in its
                // bootloader for the burn.
                Assert.True(TunerFixture.Until(() => update.Programmer.CurrentStep is BurnFirmwareBuildStep && Tuner.Mode == TunerMode.Bootloader, 30000), "The update did not go on");
                update.Programmer.Interrupt("Programming cancelled by user");
                Assert.NotNull(update.Outcome());
            }
            Tuners.Replug(TunerFixture.DeviceSerial);
            Assert.Equal(release.Files[FileId], Tuner.Files[FileId]);
        }

        [Fact]
        public void ACancelDuringTheFirmwareStepLeavesTheFirmwareUnchanged()
        {
            var firmware = Tuner.FirmwareVersion;
            // The release offers the firmware alone.
            var release = NewRelease();
            release.Calibration = null;
            release.Files.Clear();
            using (var update = new Update(Device))
            {
                Assert.True(update.AwaitPause(), "The update did not wait for the user's consent");
                Assert.True(TunerFixture.Until(() => !Tuner.IsPresent) && TunerFixture.Until(() => Tuner.IsPresent && Device.IsConnected));
                update.Programmer.ResumeUpdate();
                // The user cancels while the tuner reboots into its bootloader for the burn.
                Assert.True(TunerFixture.Until(() => update.Programmer.CurrentStep is BurnFirmwareBuildStep && Tuner.Mode == TunerMode.Bootloader, 30000));
                update.Programmer.Interrupt("Programming cancelled by user");
                Assert.NotNull(update.Outcome());
            }
            // The tuner, still in its bootloader, is plugged in again for the tests that follow.
            Tuners.Replug(TunerFixture.DeviceSerial);
            Assert.Equal(firmware, Tuner.FirmwareVersion);
            Assert.False(Tuner.ApplicationErased);
        }

        [Fact]
        public void AnInterruptedProgrammerDoesNotResumeWhenTheDeviceConnectsAgain()
        {
            NewRelease();
            var resumed = false;
            using (var update = new Update(Device))
            {
                update.Programmer.UpdatePaused += running => resumed |= running;
                Assert.True(update.AwaitPause(), "The update did not wait for the user's consent");
                // The user presses Update while the tuner reboots after the pause, then Cancel.
                Assert.True(TunerFixture.Until(() => ((DeviceWrapper)Device).Proto == null));
                update.Programmer.ResumeUpdate();
                update.Programmer.Interrupt("Programming cancelled by user");
                Assert.True(TunerFixture.Until(() => Device.IsConnected));
                Assert.False(TunerFixture.Until(() => resumed, 3000), "The interrupted programmer resumed");
            }
        }

        [Fact]
        public void ADeviceInItsBootloaderIsRecovered()
        {
            var release = NewRelease();
            Tuner.Stop();
            Assert.True(TunerFixture.Until(() => !Device.IsConnected));
            Tuner.ApplicationErased = true;
            Tuner.Start();
            Assert.True(TunerFixture.Until(() => Device.IsConnected));

            using (var update = new Update(Device))
            {
                Assert.True(update.AwaitPause(), "The update did not ask for the part number");
                Assert.True(update.Programmer.IsBootloaderRecovery);
                Assert.IsType<QueryRecoveryFUILIDBuildStep>(update.Added[0]);

                // UpdateDeviceViewModel.Recover, with the part number the user typed.
                update.Programmer.Model = release.PartNumber;
                update.Programmer.ResumeUpdate();
                Assert.Null(update.Outcome());
                Assert.Equal(TunerFixture.TunerId, update.Programmer.FuilID);
                Assert.Equal(release.Sku, update.Programmer.Sku);
            }
            Assert.False(Tuner.ApplicationErased);
            Assert.Equal(release.Version, Tuner.FirmwareVersion);
            Assert.Equal(TunerMode.Gui, Tuner.Mode);
        }

        [Fact]
        public void AnUnplannedDisconnectDuringAnUpdateCancelsIt()
        {
            NewRelease();
            var firmware = Tuner.FirmwareVersion;
            var eeprom = Tuner.Eeprom.ToArray();
            var unplugged = false;
            var update = new Update(Device);
            try
            {
                Assert.True(SpinWait.SpinUntil(() => update.Programmer.CurrentStep is WaitForReadinessBuildStep, 5000));
                Tuner.Stop();
                unplugged = true;
                Assert.NotNull(update.Outcome());
            }
            finally
            {
                if (unplugged)
                    Tuner.Start();
                update.Dispose();
            }
            // The check, which would have offered the new release, did not run.
            Assert.Empty(update.Added);
            Assert.Equal(firmware, Tuner.FirmwareVersion);
            Assert.Equal(eeprom, Tuner.Eeprom);
        }

        [Fact]
        public void ANewUsersEmailAddressReachesTheServiceWhole()
        {
            const string email = "New.User+coverage@Example.com";
            using (var programmer = new VigilanteProgrammer(Device, "", "", 0, TestContainer.DI.One<IAsyncStub>(), TestContainer.DI.One<IApplicationSettingsReader>()))
            {
                programmer.SetNotificationEmail(email);
                Assert.True(TunerFixture.Until(() => Tuners.Service.CoverageRequests.Contains(email)));
            }
        }

        /// <summary>
        /// A release in the service's catalogue newer than the tuner's firmware, with a file and
        /// a calibration of its own.
        /// </summary>
        private FirmwareRelease NewRelease()
        {
            var version = (decimal.Parse(Tuner.FirmwareVersion, CultureInfo.InvariantCulture) + 0.01m).ToString("0.00", CultureInfo.InvariantCulture);
            var release = new FirmwareRelease(TunerFixture.TunerId, version) { PartNumber = "4480", Sku = "TS-DONGLE" };
            release.Files[FileId] = Encoding.ASCII.GetBytes("file for " + version + "   ");
            release.Calibration = Encoding.ASCII.GetBytes("calibration " + version);
            Tuners.Service.Releases[TunerFixture.TunerId] = release;
            return release;
        }

        /// <summary>Starts an operation and waits (scanning for devices) for it to be done.</summary>
        private static bool Await(Action<Action> operation, int milliseconds = 30000)
        {
            var done = new ManualResetEventSlim();
            operation(done.Set);
            return TunerFixture.Until(() => done.IsSet, milliseconds);
        }

        /// <summary>
        /// An update as UpdateDeviceViewModel runs it: Kickoff creates the programmer and starts
        /// it; steps that write to the device wait for the user's consent (Update), and the
        /// recovery of a device in its bootloader for the part number (Recover); an unplanned
        /// disconnect cancels it, as ModuleInit's handler does.
        /// </summary>
        private class Update : IDisposable
        {
            public readonly VigilanteProgrammer Programmer;
            public readonly List<BuildStep> Added = new List<BuildStep>();
            private readonly IDevice Device;
            private readonly ManualResetEventSlim Paused = new ManualResetEventSlim(), Done = new ManualResetEventSlim();
            private string Failure;

            public Update(IDevice device)
            {
                Device = device;
                Programmer = new VigilanteProgrammer(device, "", "", 0, TestContainer.DI.One<IAsyncStub>(), TestContainer.DI.One<IApplicationSettingsReader>());
                Programmer.OnSuccess += step => Done.Set();
                Programmer.OnFailure += (message, ex) => { Failure = message; Done.Set(); };
                Programmer.BuildStepsAdded += StepsAdded;
                Programmer.UpdatePaused += running => { if (!running) Paused.Set(); };
                Device.OnDisconnected += Disconnected;
                Programmer.StartProgramming(_ => { }, _ => { }, _ => { });
            }

            private void StepsAdded(IEnumerable<BuildStep> steps)
            {
                Added.AddRange(steps);
                if (Programmer.IsBootloaderRecovery && steps.FirstOrDefault() is QueryRecoveryFUILIDBuildStep ||
                    !Programmer.IsBootloaderRecovery && steps.Any(step => step is BurnFirmwareBuildStep || step is BurnFileBuildStep || step is ReadFlashBuildStep || step is BurnEepromBuildStep))
                    Programmer.PauseUpdate();
            }

            private void Disconnected(ConnectionState state)
            {
                if (!Programmer.PlannedDisconnect)
                    Programmer.Interrupt("Programming cancelled by user");
            }

            public bool AwaitPause()
            {
                return TunerFixture.Until(() => Paused.IsSet, 30000);
            }

            /// <summary>The failure, or null when the update succeeded.</summary>
            public string Outcome()
            {
                Assert.True(TunerFixture.Until(() => Done.IsSet, 60000), "The update did not end");
                return Failure;
            }

            /// <summary>Waits for the programmer's last step to end, then disposes it.</summary>
            public void Dispose()
            {
                Device.OnDisconnected -= Disconnected;
                TunerFixture.Until(() => Programmer.CurrentStep == null, 30000);
                Programmer.Dispose();
            }
        }
    }
}
