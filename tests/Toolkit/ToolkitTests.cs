using System;
using System.Threading;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Selsania.Toolkit;
using Tests.Tuners;
using Xunit;

namespace Tests.Toolkit
{
    /// <summary>
    /// The toolkit operations of the update job, each through the protocol that
    /// CommunicationDriver hands over for a running simulated tuner, with the program's cipher
    /// (ServiceCrypt from the container's ICipherFactory) against the running update service.
    /// </summary>
    [Collection(TunerCollection.Name)]
    public class ToolkitTests
    {
        private const string Serial = "TS000010";
        private readonly TunerFixture Tuners;

        public ToolkitTests(TunerFixture tuners)
        {
            Tuners = tuners;
        }

        [Fact]
        public void HandshakeIdentifiesAndUnlocksTheTuner()
        {
            var proto = Tuners.Replug(Serial);
            var hello = Handshake(proto);

            Assert.Null(hello.Ex);
            Assert.Equal(TunerFixture.TunerId, hello.TunerID);
            Assert.True(hello.SerialMode);
            Assert.False(hello.BootloaderMode);
            Assert.NotEqual(0, hello.ComKey);
            Assert.Equal(Serial, hello.Proto.DeviceDetails.SerialNumber);
        }

        /// <summary>
        /// The program's handshake as DeviceWrapper starts it: a new cipher from the container's
        /// factory on the protocol, then the handshake with it.
        /// </summary>
        private static ProtocolHandshakeExt.HandshakeContext Handshake(IProtocol proto)
        {
            TestContainer.DI.One<ICipherFactory>().New(cipher => proto.Crypto = cipher);
            return Await<ProtocolHandshakeExt.HandshakeContext>(done => proto.Handshake(proto.Crypto, done));
        }

        /// <summary>
        /// Starts a toolkit operation and waits up to 20 s for its callback.
        /// </summary>
        private static T Await<T>(Action<Action<T>> operation)
        {
            var result = default(T);
            var done = new ManualResetEventSlim();
            operation(context => { result = context; done.Set(); });
            Assert.True(done.Wait(20000), "The operation did not call back");
            return result;
        }
    }
}
