/*
 * Drives the toolkit's GUI-mode operations end to end, against simulated tuners from the shared
 * fixture, through the protocol the driver hands over for each serial. Every operation takes a
 * callback that may be called many times with a context. Call queues the callbacks it accepts and
 * returns the first, and Next waits up to ten seconds for it, failing the test if none comes. The
 * tests write state such as options, file slots, live tuning memory, map level and trouble codes,
 * then read it back as XML or data. The last test swaps in a fake device whose scripted replies
 * reach the error paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Common.Interfaces;
using Devices.Common.Models;
using Devices.Communication;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Selsania.Toolkit;
using Devices.Communication.Selsania.Toolkit.DataAcquisition;
using Tests.Communication;
using Tests.Tuners;
using Xunit;
using static Tests.Communication.FakeDevice;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommBuildExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommClearDTCsExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommDeviceInfoExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommErrorExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommLiveTuningReadExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommLiveTuningWriteExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommMessageExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommNextMenuExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommProgramVehicleExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommPromptExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommReadDeviceInfoExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommReadDeviceStatusExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommReadDTCsExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommReadFileSlotsExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommReadOptionsExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommReadVehicleExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommRecoverVehicleExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommRequestLastResultsExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommResetExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommResetFileSlotsExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommResetVehicleOptionsExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommSetFileSlotsExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommSetOptionsExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommShiftOnTheFlyExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommSleepExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommStartReadMenuExt;
using static Devices.Communication.Selsania.Toolkit.ProtocolGUICommVehicleIdExt;
using static Devices.Communication.Selsania.Toolkit.DataAcquisition.QuerySAEPIDsAndOEMGroupExt;

namespace Tests.Toolkit
{
    /// <summary>
    /// The toolkit's GUI-mode operations through the protocol that CommunicationDriver hands over
    /// for a simulated tuner.
    /// </summary>
    [Collection(TunerCollection.Name)]
    public class GuiOperationTests
    {
        /// <summary>
        /// Most tests use this one tuner, so state a test changes on it is seen by later tests in
        /// the collection.
        /// </summary>
        private const string Serial = "GUI00001";
        private readonly TunerFixture Tuners;

        public GuiOperationTests(TunerFixture tuners)
        {
            Tuners = tuners;
        }

        [Fact]
        public void DeviceInformationAndStatusAreReadAndAutoLogSwitches()
        {
            var proto = Tuners.Protocol(Serial);
            // Switching auto log on is checked through the device information read below.
            Assert.Null(Call<GUICommDeviceInfoContext>(cb => proto.AutoLog(cb, true)).Ex);
            Assert.Null(Call<GUICommDeviceInfoContext>(cb => proto.ReadDongleInformationAndVersion(cb)).Ex);
            var info = Call<GUICommReadDeviceInfoContext>(cb => proto.ReadDeviceInfo(cb)).Xml;
            Assert.Contains("<SerialNumber>GUI00001</SerialNumber>", info);
            Assert.Contains("<AutoLog>true</AutoLog>", info);
            Assert.Contains("<VehicleConnected>true</VehicleConnected>", Call<GUICommReadDeviceStatusContext>(cb => proto.ReadDeviceStatus(cb)).Xml);
        }

        [Fact]
        public void OptionsAndFileSlotsReadBackWhatWasWrittenUntilReset()
        {
            var proto = Tuners.Protocol(Serial);
            const string options = "<Options><Option Name=\"IdleRpm\" Value=\"1250\"/></Options>";
            Assert.Null(Call<GUICommSetOptionsContext>(cb => proto.SetOptions(options, cb)).Ex);
            Assert.Contains("Value=\"1250\"", Call<GUICommReadOptionsContext>(cb => proto.ReadOptions(cb)).Xml);
            Assert.Null(Call<GUICommResetVehicleOptionsContext>(cb => proto.ResetOptions(cb)).Ex);
            Assert.Contains("Value=\"1000\"", Call<GUICommReadOptionsContext>(cb => proto.ReadOptions(cb)).Xml);

            var slot = ProtocolGUICommSetFileSlotsExt.GenerateHarleyXml(1, 3, 0x1234, 7);
            Assert.Null(Call<GUICommSetFileSlotsContext>(cb => proto.SetFileSlots(slot, cb)).Ex);
            Assert.Contains("<FileSlot Number=\"3\">", Call<GUICommReadFileSlotsContext>(cb => proto.ReadFileSlots(cb)).Xml);
            Assert.Null(Call<GUICommResetFileSlotsContext>(cb => proto.ResetFileSlots(cb)).Ex);
            Assert.Contains("<FileSlot Number=\"0\">", Call<GUICommReadFileSlotsContext>(cb => proto.ReadFileSlots(cb)).Xml);
        }

        [Fact]
        public void VehicleIsReadBuiltProgrammedAndRecoveredWithProgressTo100()
        {
            var proto = Tuners.Protocol(Serial);
            var progress = new List<double>();
            // Progress callbacks are recorded by Add, which returns false, so they are never taken
            // as the last one. Only the completion callback, or one carrying an error, ends the
            // wait.
            Assert.True(Call<GUICommReadVehicleContext>(cb => proto.ReadVehicle(cb), c => c.IsComplete || Add(progress, c.CompletionPercent)).IsComplete);
            Assert.True(Call<GUICommBuildVehicleContext>(cb => proto.BuildVehicle(cb), c => c.IsComplete || Add(progress, c.CompletionPercent)).IsComplete);
            Assert.True(Call<GUICommProgramVehicleContext>(cb => proto.ProgramVehicle(cb), c => c.IsComplete || Add(progress, c.CompletionPercent)).IsComplete);
            // Each of the three operations must report 25, 50, 75 and 100 in order, twelve values
            // in all.
            Assert.Equal(Enumerable.Repeat(new double[] { 25, 50, 75, 100 }, 3).SelectMany(p => p), progress);
            var status = Call<GUICommReadDeviceStatusContext>(cb => proto.ReadDeviceStatus(cb)).Xml;
            Assert.Contains("<StockRead>true</StockRead>", status);
            Assert.Contains("<VehicleFileBuilt>true</VehicleFileBuilt>", status);
            Assert.Contains("<VehicleProgrammed>true</VehicleProgrammed>", status);

            // Recovering clears the programmed flag, as the status read after it shows.
            Assert.True(Call<GUICommRecoverVehicleContext>(cb => proto.RecoverVehicle(cb), c => c.IsComplete).IsComplete);
            Assert.Contains("<VehicleProgrammed>false</VehicleProgrammed>", Call<GUICommReadDeviceStatusContext>(cb => proto.ReadDeviceStatus(cb)).Xml);
        }

        [Fact]
        public void LiveTuningMemoryReadsBackWhatWasWritten()
        {
            var proto = Tuners.Protocol(Serial);
            // Two writes, two bytes and then one, fill three consecutive addresses that are read
            // back as one three-byte block.
            Assert.Null(Call<GUICommLiveTuningWriteContext>(cb => proto.LiveTuningWrite(0x8000, 2, 0xBEEF, cb)).Ex);
            Assert.Null(Call<GUICommLiveTuningWriteContext>(cb => proto.LiveTuningWrite(0x8002, 1, 0x42, cb)).Ex);
            Assert.Equal(new byte[] { 0xBE, 0xEF, 0x42 }, Call<GUICommLiveTuningReadContext>(cb => proto.LiveTuningRead(0x8000, 3, cb)).Data);
        }

        [Fact]
        public void MapLevelShiftsOnTheFlyAndThroughTheMenuWizard()
        {
            var proto = Tuners.Protocol(Serial);
            // Shifting to level 2 shows up in the menu as item 2 selected, with Exit false.
            Assert.Null(Call<GUICommShiftOnTheFlyContext>(cb => proto.ShiftOnTheFly(2, cb)).Ex);
            var menu = Call<GUICommStartReadMenuContext>(cb => proto.StartReadMenu(cb)).Xml;
            Assert.Contains("Exit=\"false\"", menu);
            Assert.Contains("<Item Index=\"2\" Selected=\"true\">", menu);

            // The selection is the index of the prompt response; the next screen follows it.
            var answered = new BlockingCollection<GUICommPromptContext>();
            // The response is sent before the menu step is requested, and its own callback is
            // waited on only after the next screen has arrived.
            proto.SendPromptResponse(answered.Add, GuiPromptType.OK_prompt, GuiUserResponse.Unknown, 1);
            var exit = Call<GUICommNextMenuContext>(cb => proto.NextMenu(cb)).Xml;
            Assert.Null(answered.Take().Ex);
            Assert.Contains("Exit=\"true\"", exit);
            // Choosing index 1 leaves the map level at 1.
            Assert.Contains("<MapLevel>1</MapLevel>", Call<GUICommReadDeviceStatusContext>(cb => proto.ReadDeviceStatus(cb)).Xml);
        }

        [Fact]
        public void DataAcquisitionReportsPidsAndStreamsSamplesWhileOn()
        {
            var proto = Tuners.Protocol(Serial);
            var pids = Call<QuerySAEPidsAndOEMGroupContext>(cb => proto.QuerySAEPidsAndOEMGroup(cb));
            // The raw PID bytes begin with the most significant byte of SAEPids1.
            Assert.Equal(0xBE1FA813u, pids.Pids.SAEPids1);
            Assert.Equal(1, pids.Pids.OemPidGroupId);
            Assert.Equal(new byte[] { 0xBE, 0x1F, 0xA8, 0x13 }, pids.PidsRaw.Take(4));

            var done = new BlockingCollection<Exception>();
            // Success and failure share one queue: success adds null and failure adds the
            // exception. Each Next below therefore asserts that its step succeeded.
            proto.ConfigureSelsaniaPIDs(new[] { new Pid { Mode = 1, PID = 0x0C, Length = 2, Rate = 20 } }, () => done.Add(null), done.Add);
            Assert.Null(Next(done));
            proto.ToggleDataAcquisition(true, () => done.Add(null), done.Add);
            Assert.Null(Next(done));
            // Samples arrive asynchronously once acquisition is on, so the check waits until the
            // most recent message is a sample of the configured PID.
            Assert.True(TunerFixture.Until(() => proto.MostRecentMessage is DaqMessage && ((DaqMessage)proto.MostRecentMessage).Pid == 0x0C));
            proto.ToggleDataAcquisition(false, () => done.Add(null), done.Add);
            Assert.Null(Next(done));
        }

        [Fact]
        public void ClearedDtcsStayClearedAndTheNoDtcsPromptIsAnswered()
        {
            var proto = Tuners.Protocol(Serial);
            var tuner = Tuners.Tuner(Serial);
            // The simulated tuner's trouble codes are set directly before the read.
            tuner.Dtcs = new[] { "P0300" };
            var read = Call<GUICommReadDTCsContext>(cb => proto.ReadDTCs(cb));
            Assert.False(read.NoDTCsFound);
            Assert.Contains("<DTC Code=\"P0300\" />", read.Xml);

            Assert.Null(Call<GUICommClearDTCsContext>(cb => proto.ClearDTCs(cb)).Ex);
            var calls = new BlockingCollection<GUICommReadDTCsContext>();
            proto.ReadDTCs(calls.Add);
            // This read after clearing is taken before the prompt is acknowledged. The empty queue
            // checked afterwards shows it calls back only once.
            var none = Next(calls);

            // The device shows "no DTCs" as a prompt, which waits for its answer.
            Assert.Null(Call<GUICommPromptContext>(cb => proto.AckPromptMessage(cb, GuiPromptType.OK_prompt)).Ex);
            Assert.Empty(calls);
            Assert.Null(none.Ex);
            Assert.True(none.NoDTCsFound);
            Assert.Null(Call<GUICommPromptContext>(cb => proto.SendPromptResponse(cb, GuiPromptType.OK_prompt, GuiUserResponse.Yes)).Ex);
            // The tuner records the answer it was sent as an integer.
            Assert.Equal((int)GuiUserResponse.Yes, tuner.LastAnswer);
        }

        [Fact]
        public void WithoutAVehicleTheIdReadSaysSoAndTheDtcReadGetsTheDeviceError()
        {
            var proto = Tuners.Protocol(Serial);
            var tuner = Tuners.Tuner(Serial);
            var vehicle = Call<GUICommVehicleIdContext>(cb => proto.ReadVehicleIdXml(cb));
            Assert.True(vehicle.IsVehicleConnected);
            Assert.Contains("<VIN>1HD1KEM13FB123456</VIN>", vehicle.Xml);

            // The tuner is restored in the finally block, so a failure here does not leave the
            // shared tuner without a vehicle.
            tuner.VehicleConnected = false;
            try
            {
                vehicle = Call<GUICommVehicleIdContext>(cb => proto.ReadVehicleIdXml(cb));
                Assert.Null(vehicle.Ex);
                Assert.False(vehicle.IsVehicleConnected);
                // The device shows "no vehicle" as an error, which waits for its answer.
                Assert.Null(Call<GUICommErrorContext>(cb => proto.AckErrorMessage(cb, GuiPromptType.OK_prompt)).Ex);
                Assert.Null(Call<GUICommErrorContext>(cb => proto.SendErrorResponse(cb, GuiPromptType.OK_prompt, GuiUserResponse.No)).Ex);
                Assert.Equal((int)GuiUserResponse.No, tuner.LastAnswer);

                var calls = new BlockingCollection<GUICommReadDTCsContext>();
                proto.ReadDTCs(calls.Add);
                // The DTC read fails with the device's error code in its message. The last results
                // then report function 12, subfunction 7 and result 0x0E01.
                Assert.Equal("Error: E01", Next(calls).Ex.Message);
                var last = Call<GUICommRequestLastResultsContext>(cb => proto.RequestLastResults(cb));
                Assert.Equal(new uint[] { 12, 7, 0x0E01 }, new[] { last.LastFunction, last.LastSubFunction, last.LastResult });
                Assert.Empty(calls);
            }
            finally
            {
                tuner.VehicleConnected = true;
            }
        }

        [Fact]
        public void AMessageIsAcknowledgedAndWithoutOneTheAcknowledgementTimesOut()
        {
            var proto = Tuners.Protocol(Serial);
            // With nothing shown on the device, the acknowledgement fails as a batch exception.
            // Once a message of category 'M' with the YesNo type has been shown, the same call
            // succeeds.
            Assert.IsType<CommandBatchException>(Call<GUICommMessageContext>(cb => proto.AckDeviceMessage(cb, GuiPromptType.YesNo)).Ex);
            Tuners.Tuner(Serial).Show('M', (ushort)GuiPromptType.YesNo, 7);
            Assert.Null(Call<GUICommMessageContext>(cb => proto.AckDeviceMessage(cb, GuiPromptType.YesNo)).Ex);
        }

        [Fact]
        public void TheDongleSleepsAndReboots()
        {
            // A second tuner is used, so putting it to sleep and resetting it leaves alone the
            // protocol the other tests share.
            const string serial = "GUI00002";
            var proto = Tuners.Protocol(serial);
            var tuner = Tuners.Tuner(serial);
            Assert.Null(Call<GUICommSleepContext>(cb => proto.Sleep(cb)).Ex);
            Assert.True(TunerFixture.Until(() => tuner.Asleep));

            Assert.Null(Call<GUICommResetContext>(cb => proto.Reset(cb)).Ex);
            // The reset drops the connection, which shows as the protocol frozen, yet the fixture
            // still returns the same protocol for the serial.
            Assert.True(TunerFixture.Until(() => CommunicationDriver.IsDeviceFrozen(proto)));
            Assert.Same(proto, Tuners.Protocol(serial));
        }

        [Fact]
        public void AnErrorAnswerIsTakenByAnyAckAndAFailedBuildOrVehicleTextIsReported()
        {
            var device = new FakeDevice();
            // This fake device is connected directly, and its Respond function scripts the reply
            // to each packet sent.
            var proto = device.Connect();
            // The answer to an error is taken by the device's ack, whatever type it names, or by a
            // message of the error's type; an idle report before it is passed over.
            device.Respond = sent => Join(Gui('S', 1, 0x5A5A), Gui('S', 0, 0x55AA));
            Assert.Null(Call<GUICommErrorContext>(cb => proto.SendErrorResponse(cb, GuiPromptType.YesNo, GuiUserResponse.No)).Ex);
            // This reply echoes byte 5 of the sent packet as the type of a 'P' message.
            device.Respond = sent => Join(Gui('S', 1, 0x5A5A), Gui('P', sent[5], 2));
            Assert.Null(Call<GUICommErrorContext>(cb => proto.SendErrorResponse(cb, GuiPromptType.YesNo, GuiUserResponse.No)).Ex);

            // An error while the vehicle file is built ends the build, with one call back.
            device.Respond = sent => sent[3] == 'F' ? Join(Gui('F', 3, 0x55AA), Gui('S', 3, 25), Gui('E', 3, 0x0E01), Gui('S', 3, 100), Gui('S', 3, 0x55DE)) : null;
            var built = new BlockingCollection<string>();
            // Each callback context is reduced to a string: the percent, or the error's message.
            proto.BuildVehicle(c => built.Add(c.Ex == null ? c.CompletionPercent.ToString() : c.Ex.Message));
            Assert.Equal("25", Next(built));
            Assert.Equal("Error state", Next(built));
            string more;
            // No callback follows the error within half a second, even though the script goes on
            // to 100 and a completion packet.
            Assert.False(built.TryTake(out more, 500));

            // Vehicle text that is not XML fails the read instead of passing as an empty one.
            int acks = 0;
            // The header's length field of 8 matches the eight ASCII characters of the page. acks
            // counts the packets without 'F' at byte 3: the first gets the page, the second the
            // completion packet, and later ones no reply.
            device.Respond = sent => sent[3] == 'F' ? Join(Gui('F', 10, 0x55AA), Gui('S', 10, 0x7000, 0, 0, 0, 8, 0, 1, 0x10, 0))
                : ++acks == 1 ? Gui('S', 10, 0x7001, Encoding.ASCII.GetBytes("<VIN>1HD")) : acks == 2 ? Gui('S', 10, 0x55DE) : null;
            // The page is cut-off XML, so parsing it throws, and the exception reaches the caller
            // as Ex.
            Assert.IsType<XmlException>(Call<GUICommVehicleIdContext>(cb => proto.ReadVehicleIdXml(cb)).Ex);
        }

        /// <summary>
        /// Starts the operation and returns the context of its last callback: the one with Ex
        /// set, or the one that isLast accepts (by default the first).
        /// </summary>
        private static T Call<T>(Action<Action<T>> operation, Func<T, bool> isLast = null) where T : ToolkitResult
        {
            var calls = new BlockingCollection<T>();
            // A callback is queued when it carries an error, when no filter was given, or when the
            // filter accepts it. Without a filter, only the first queued one is returned.
            operation(c => { if (c.Ex != null || isLast == null || isLast(c)) calls.Add(c); });
            return Next(calls);
        }

        private static T Next<T>(BlockingCollection<T> calls)
        {
            T call;
            // The wait lasts at most ten seconds, so a missing callback fails the test with this
            // message instead of hanging.
            Assert.True(calls.TryTake(out call, 10000), "The operation did not call back");
            return call;
        }

        private static bool Add(List<double> progress, double percent)
        {
            progress.Add(percent);
            return false;
        }

        /// <summary>
        /// Offset stays zero, as the test never sets it.
        /// </summary>
        private class Pid : IPacketIDInfo
        {
            public uint Mode { get; set; }
            public uint PID { get; set; }
            public uint Rate { get; set; }
            public uint Offset { get; set; }
            public uint Length { get; set; }
        }
    }
}
