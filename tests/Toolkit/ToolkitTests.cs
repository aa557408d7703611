/*
 * Drives the toolkit operations of the tuner update path end to end against simulated tuners:
 * handshake, EEPROM and file reads and writes, boot-mode reset, and the readiness and
 * encrypted-EEPROM build steps. Most tests use the tuner that the shared TunerFixture replugs for
 * each test. Others script a FakeDevice to answer command bytes directly. A test first runs
 * Handshake, which installs a cipher on the protocol, then passes that protocol's Crypto to later
 * operations. Await turns each callback-based operation into a blocking call with a timeout. Tests
 * that stop the service or unplug a tuner restore it in a finally block, because the fixture is
 * shared across the collection.
 */
using System;
using System.Linq;
using System.Threading;
using Common;
using Common.Interfaces;
using Devices.Communication;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Interfaces.Toolkit;
using Devices.Communication.Protocol;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Selsania.Toolkit;
using Devices.Communication.Selsania.Toolkit.DeviceProgrammer;
using Devices.Communication.Toolkit.DeviceProgrammer;
using Tests.Communication;
using Tests.Tuners;
using TunerSimulator;
using Xunit;

namespace Tests.Toolkit
{
    /// <summary>
    /// The toolkit operations of the update job, each through the protocol that
    /// CommunicationDriver hands over for a running simulated tuner, with the program's cipher
    /// (ServiceCrypt from the container's ICipherFactory) against the running update service.
    /// Each test starts from a freshly plugged-in tuner.
    /// </summary>
    [Collection(TunerCollection.Name)]
    public class ToolkitTests
    {
        /// <summary>
        /// Serial number of the simulated tuner that every test here gets replugged before it runs.
        /// </summary>
        private const string Serial = "TS000010";
        private readonly TunerFixture Tuners;
        private readonly IProtocol Proto;
        private readonly SimulatedTuner Tuner;

        /// <summary>
        /// xUnit builds a new instance for each test, so Replug runs before every test and each one
        /// sees a freshly connected tuner and protocol.
        /// </summary>
        public ToolkitTests(TunerFixture tuners)
        {
            Tuners = tuners;
            Proto = tuners.Replug(Serial);
            Tuner = tuners.Tuner(Serial);
        }

        [Fact]
        public void HandshakeIdentifiesAndUnlocksTheTuner()
        {
            var hello = Handshake(Proto);

            Assert.Null(hello.Ex);
            Assert.Equal(TunerFixture.TunerId, hello.TunerID);
            Assert.True(hello.SerialMode);
            Assert.False(hello.BootloaderMode);
            Assert.Equal(Serial, hello.Proto.DeviceDetails.SerialNumber);
        }

        [Fact]
        public void HandshakeWithATunerOfAnotherSecretIsRefused()
        {
            // A protocol for a different serial and secret, so the key exchange cannot agree with
            // the update service.
            var hello = Handshake(Tuners.Protocol("TS000666", "not the secret"));

            Assert.IsType<KeyExchangeException>(hello.Ex);
            // Once the handshake has failed, reading TunerID rethrows the key exchange failure
            // instead of giving a value.
            Assert.Throws<KeyExchangeException>(() => hello.TunerID);
        }

        [Fact]
        public void HandshakeEndsWithTheErrorWhenTheUpdateServiceIsDown()
        {
            // Stopping the shared service affects the whole collection, so the finally block
            // restarts it on the same port for later tests.
            Tuners.Service.Stop();
            try
            {
                Assert.IsType<System.Net.WebException>(Handshake(Proto).Ex);
            }
            finally
            {
                Tuners.Service.Start(Tuners.Service.Port);
            }
        }

        [Fact]
        public void ReadEepromGivesTheTunersEepromInPlainText()
        {
            Handshake(Proto);
            // Relies on the handshake having set Proto.Crypto; the tuner id must match the one the
            // fixture configured.
            var eeprom = Await<ProtocolReadEepromExt.ReadEepromContext>(done => Proto.ReadEeprom(TunerFixture.TunerId, Proto.Crypto, done));

            Assert.Null(eeprom.Ex);
            Assert.Equal(Tuner.Eeprom, eeprom.RawData);
        }

        [Fact]
        public void WrittenEepromIsStoredAndReadBack()
        {
            Handshake(Proto);
            var image = Pattern(4096, 3);
            var written = Await<ProtocolWriteEepromExt.EepromWriterContext>(done => Proto.WriteEeprom(TunerFixture.TunerId, image, Proto.Crypto, false, done));
            var read = Await<ProtocolReadEepromExt.ReadEepromContext>(done => Proto.ReadEeprom(TunerFixture.TunerId, Proto.Crypto, done));

            // BytesWritten is unsigned, hence 4096u rather than 4096.
            Assert.Equal(4096u, written.BytesWritten);
            Assert.Equal(image, Tuner.Eeprom);
            Assert.Equal(image, read.RawData);
        }

        [Fact]
        public void WrittenFileIsStoredAndReadBackInChunks()
        {
            Handshake(Proto);
            var file = Pattern(10000, 5);
            // Both progress values start at -1, so asserting 100 later proves the callbacks ran
            // and reported completion.
            int writeProgress = -1, readProgress = -1;
            // File slot 7 is written with progress reporting; the 10000-byte file is longer than
            // one transfer, so it is sent in chunks.
            var written = Await<ProtocolWriteFileExt.FileWriterContext>(done => Proto.WriteFile(7, file, Proto.Crypto, false, 0, done, p => writeProgress = p));
            var read = Await<ProtocolReadFileExt.FileReaderContext>(done => Proto.ReadFile(7, Proto.Crypto, done, p => readProgress = p));

            Assert.Null(written.Ex);
            Assert.Equal(file, Tuner.Files[7]);
            Assert.Equal(file, read.RawData);
            // The reader's checksum must equal the 16-bit CRC that CRCStream computes over the
            // whole file.
            Assert.Equal(CRCStream.CalculateChecksum16(file, 0, file.Length), read.Checksum);
            Assert.Equal(100, writeProgress);
            Assert.Equal(100, readProgress);
        }

        [Fact]
        public void BootModeResetEntersTheBootloaderAndWaitForReadinessSeesItsBanner()
        {
            Handshake(Proto);
            // BootModeReset sets PlannedDisconnect on this programmer so that the tuner dropping
            // off is treated as expected.
            var programmer = new Programmer { Protocol = Proto };
            var reset = Await<ProtocolBootModeResetExt.BootModeResetContext>(done => Proto.BootModeReset(null, done, programmer));

            Assert.Null(reset.Ex);
            Assert.True(reset.InBootLoaderMode);
            Assert.True(programmer.PlannedDisconnect);
            Assert.False(Proto.IsChannelOpen);

            // The tuner drops off and comes back; the program gets the same protocol again.
            Assert.True(TunerFixture.Until(() => CommunicationDriver.IsDeviceFrozen(Proto)));
            Assert.Same(Proto, Tuners.Protocol(Serial));
            // A blackout of 0 means polling starts at once, every 100 ms, for up to 2000 ms, and
            // Execute blocks until the bootloader answers.
            new WaitForReadinessBuildStep { ExpectedBlackoutTime = 0, MaxWaitMilliseconds = 2000, PollInterval = 100 }.Execute(programmer);
            Assert.Equal(TunerMode.Bootloader, Tuner.Mode);
            Assert.Equal("DONGLE V2.50", ((BootLoaderMessage)Proto.MostRecentMessage).InnerMessage);
        }

        [Fact]
        public void WriteEncryptedEepromStepWritesTheImage()
        {
            Handshake(Proto);
            var image = Pattern(4096, 11);
            // PlannedDisconnect starts true, so the assertion below shows that the step clears it
            // after writing.
            var programmer = new Programmer { Protocol = Proto, PlannedDisconnect = true };

            new WriteEncryptedEepromBuildStep(TunerFixture.TunerId, image, CRCStream.CalculateChecksum16(image, 0, image.Length)).Execute(programmer);
            Assert.Equal(image, Tuner.Eeprom);
            Assert.False(programmer.PlannedDisconnect);
        }

        [Fact]
        public void AnEepromWithAWrongChecksumIsRefusedAndLeftUnchanged()
        {
            Handshake(Proto);
            var before = (byte[])Tuner.Eeprom.Clone();
            var image = Pattern(4096, 13);

            // A checksum one higher than the image's CRC makes the tuner reject the batch;
            // comparing with the clone shows nothing was stored.
            var failure = WriteEncryptedEepromBuildStep.ExecuteWrite(Proto, TunerFixture.TunerId, image, checkSum: (ushort)(CRCStream.CalculateChecksum16(image, 0, image.Length) + 1));
            Assert.IsType<CommandBatchException>(failure);
            Assert.Equal(before, Tuner.Eeprom);
        }

        [Fact]
        public void AFileWriteToATunerThatIsGoneReportsAnError()
        {
            Handshake(Proto);
            // The tuner goes away after a successful handshake, so only the write itself can fail.
            Tuners.Unplug(Serial);

            var written = Await<ProtocolWriteFileExt.FileWriterContext>(done => Proto.WriteFile(8, Pattern(64, 1), Proto.Crypto, false, 0, done, null));
            Assert.NotNull(written.Ex);
            Assert.False(Tuner.Files.ContainsKey(8));
        }

        [Fact]
        public void AHandshakeWithATunerInItsBootloaderEndsInBootloaderModeWithNoError()
        {
            Tuners.Unplug(Serial);
            // With ApplicationErased set, the tuner starts in its bootloader; the finally block
            // clears it and restarts the tuner so later tests get the normal application.
            Tuner.ApplicationErased = true;
            Tuner.Start();
            try
            {
                // The banner came when the program opened the tuner; the handshake's serial ping
                // gets it again.
                var hello = Handshake(Tuners.Protocol(Serial));

                Assert.Null(hello.Ex);
                Assert.True(hello.BootloaderMode);
            }
            finally
            {
                Tuners.Unplug(Serial);
                Tuner.ApplicationErased = false;
                Tuner.Start();
            }
        }

        [Fact]
        public void AHandshakeWhoseKeyGetsNoAnswerEndsWithTheFailedCommand()
        {
            // A serial tuner that answers up to the seed, and not the key.
            var device = new FakeDevice();
            // Responds to 'S', '?' and 'Q' but returns null for anything else, so the 'K' key
            // command never gets an answer.
            device.Respond = sent =>
                sent[0] == 'S' ? new byte[] { 0x78 } :
                sent[0] == '?' ? new byte[] { TunerFixture.TunerId >> 8, TunerFixture.TunerId & 0xFF } :
                sent[0] == 'Q' ? new byte[] { 0x12, 0x34, 0x56, 0x78 } : null;

            var hello = Handshake(device.Connect());
            Assert.IsType<CommandBatchException>(hello.Ex);
            // The last command written starts with 'K', which shows the handshake got as far as
            // sending the key before failing.
            Assert.Equal((byte)'K', device.Written.Last()[0]);
        }

        [Fact]
        public void WaitForReadinessTakesNothingADeviceSentDuringItsBlackoutForAnAnswer()
        {
            // The device, back from a reboot, sends a status during its blackout and answers no
            // ping yet.
            var device = new FakeDevice();
            var proto = device.Connect();
            var readiness = new ManualResetEventSlim();
            // Starts as SUCCESS, so the assertion below holds only if the callback replaced it
            // with the failure value.
            var result = WaitForReadinessBuildStep.Readiness.SUCCESS;

            // Starts the readiness wait with timing values in milliseconds; the callback stores
            // the outcome and releases the wait below.
            WaitForReadinessBuildStep.ExecuteAsync(proto, r => { result = r; readiness.Set(); }, 500, 1500, 100);
            // This status arrives during the blackout, and the step must not take it as an answer
            // to its ping.
            device.Send(FakeDevice.Gui('S', 1, 0x0E01));
            Assert.True(readiness.Wait(5000));
            Assert.Equal(WaitForReadinessBuildStep.Readiness.FAILED_DID_NOT_RECEIVE_FEEDBACK, result);
        }

        [Fact]
        public void ADeviceWithoutSerialEncryptionIsReadWithNoCipher()
        {
            var eeprom = Pattern(4096, 7);
            var file = Pattern(64, 9);
            var proto = PlainTuner(eeprom, file, 0).Connect();

            // A null cipher makes the protocol read the plain bytes the fake device sends.
            var read = Await<ProtocolReadEepromExt.ReadEepromContext>(done => proto.ReadEeprom(TunerFixture.TunerId, null, done));
            Assert.Null(read.Ex);
            Assert.Equal(eeprom, read.RawData);

            var readFile = Await<ProtocolReadFileExt.FileReaderContext>(done => proto.ReadFile(7, null, done, null));
            Assert.Null(readFile.Ex);
            Assert.Equal(file, readFile.RawData);
        }

        [Fact]
        public void AReadWhoseChecksumDoesNotMatchTheDataFails()
        {
            // A sumError of 1 makes every trailing checksum one higher than the data's real sum,
            // so both reads must fail with ProtocolException.
            var proto = PlainTuner(Pattern(4096, 7), Pattern(64, 9), 1).Connect();

            Assert.IsType<ProtocolException>(Await<ProtocolReadEepromExt.ReadEepromContext>(done => proto.ReadEeprom(TunerFixture.TunerId, null, done)).Ex);
            Assert.IsType<ProtocolException>(Await<ProtocolReadFileExt.FileReaderContext>(done => proto.ReadFile(7, null, done, null)).Ex);
        }

        /// <summary>
        /// A serial tuner without serial encryption: it sends its EEPROM and file 7 in plain text,
        /// in one chunk, each followed by the 16-bit sum of its bytes plus sumError.
        /// </summary>
        private static FakeDevice PlainTuner(byte[] eeprom, byte[] file, int sumError)
        {
            // Appends the checksum high byte first; a sum of 0x1234 becomes the bytes 0x12, 0x34
            // after the data.
            Func<byte[], byte[]> withSum = data =>
            {
                var sum = (ushort)(CRCStream.CalculateChecksum16(data, 0, data.Length) + sumError);
                return FakeDevice.Join(data, new[] { (byte)(sum >> 8), (byte)sum });
            };
            var device = new FakeDevice();
            // 'M' commands are told apart by their second byte. In the 'MP' answer, file.Length
            // goes in as a single byte, which the 64-byte file used here fits.
            device.Respond = sent =>
                sent[0] == 'V' || sent[0] == 'S' ? new byte[] { 0x78 } :
                sent[0] == 'R' ? withSum(eeprom) :
                sent[0] == 'M' && sent[1] == 'P' ? FakeDevice.Join(new byte[] { 0, 0, (byte)file.Length, 0, (byte)file.Length }, withSum(file)) :
                sent[0] == 'M' && sent[1] == 'H' ? new byte[] { 0, 0 } : null;
            return device;
        }

        private static byte[] Pattern(int length, int seed)
        {
            // Each byte is i * seed + i / 256, truncated to a byte, so successive 256-byte blocks
            // differ. For example, i = 300 with seed 3 gives 901, which is stored as 133.
            return Enumerable.Range(0, length).Select(i => (byte)(i * seed + i / 256)).ToArray();
        }

        /// <summary>
        /// The program's handshake as DeviceWrapper starts it: a new cipher from the container's
        /// factory on the protocol, then the handshake with it.
        /// </summary>
        private static ProtocolHandshakeExt.HandshakeContext Handshake(IProtocol proto)
        {
            // The next line reads proto.Crypto, so the handshake uses whatever cipher the
            // factory's callback has stored on the protocol by then.
            TestContainer.DI.One<ICipherFactory>().New(cipher => proto.Crypto = cipher);
            return Await<ProtocolHandshakeExt.HandshakeContext>(done => proto.Handshake(proto.Crypto, done));
        }

        /// <summary>
        /// Starts a toolkit operation and waits up to 20 s for its callback.
        /// </summary>
        private static T Await<T>(Action<Action<T>> operation)
        {
            // The callback may run on another thread; ManualResetEventSlim makes the result
            // written there visible once Wait returns.
            var result = default(T);
            var done = new ManualResetEventSlim();
            operation(context => { result = context; done.Set(); });
            // A missing callback fails the test after 20 s instead of hanging the run.
            Assert.True(done.Wait(20000), "The operation did not call back");
            return result;
        }

        /// <summary>
        /// An update in progress, as far as the build steps ask.
        /// </summary>
        private class Programmer : IProgrammer
        {
            public IProtocol Protocol { get; set; }
            public bool PlannedDisconnect { get; set; }
            public string Model { get; set; }
            public string Sku { get; set; }
            public ushort FuilID { get; set; }
            public string Serial { get { return null; } }
            public string FirmwareVersion { get { return null; } }
            public bool IsOneShot { get { return false; } }
            public bool IsBootloaderRecovery { get { return false; } }
            public BuildStep CurrentStep { get { return null; } }
            public event Action<BuildStep> OnSuccess { add { } remove { } }
            public event Action<string, Exception> OnFailure { add { } remove { } }
            public void StartProgramming(Action<int> progress, Action<int> overall, Action<int> total) { }
            public void Interrupt(string reason) { }
            public void AnticipateDisconnectForDuration(int milliseconds) { }
        }
    }
}
