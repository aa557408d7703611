/*
 * Checks that a simulated tuner from the shared tuner fixture keeps one protocol object across an
 * unplug and a restart. The test pings the device through a one-step command list, then waits for
 * the driver to report the protocol frozen after the unplug. Once the tuner is started again, it
 * expects the same instance back, unfrozen and answering.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Devices.Communication;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using Tests.Tuners;
using Xunit;

namespace Tests.Communication
{
    [Collection(TunerCollection.Name)]
    public class CommunicationDriverTests
    {
        private readonly TunerFixture Tuners;

        public CommunicationDriverTests(TunerFixture tuners)
        {
            Tuners = tuners;
        }

        [Fact]
        public void ATunerConnectsAnswersAndGetsItsProtocolBackWhenItReturns()
        {
            var protocol = Tuners.Protocol("TS000001");
            Assert.Equal("TS000001", protocol.DeviceDetails.SerialNumber);
            Assert.True(protocol.IsChannelOpen);
            Assert.IsType<GuiAckMessage>(Ping(protocol));

            Tuners.Unplug("TS000001");
            // The freeze follows the unplug some time later, so the condition goes through
            // TunerFixture.Until instead of being asserted once.
            Assert.True(TunerFixture.Until(() => CommunicationDriver.IsDeviceFrozen(protocol)));

            Tuners.Tuner("TS000001").Start();
            // Asking again for the same serial must return the very protocol object from before,
            // not a new one.
            Assert.Same(protocol, Tuners.Protocol("TS000001"));
            Assert.False(CommunicationDriver.IsDeviceFrozen(protocol));
            Assert.IsType<GuiAckMessage>(Ping(protocol));
        }

        /// <summary>
        /// Sends the GUI ping through a command list; the reply, or null.
        /// </summary>
        private static ProtocolMessage Ping(IProtocol protocol)
        {
            ProtocolMessage reply = null;
            var done = new ManualResetEventSlim();
            protocol.ModeHint = 1;
            // done is set either by the step that runs after the command or by the failure
            // callback. A failed ping therefore still releases the wait below and returns a null
            // reply.
            protocol.RunCommandList(_ => PingSteps(m => reply = m, done), done, m => true, (cmd, ex) => done.Set());
            Assert.True(done.Wait(5000));
            return reply;
        }

        private static IEnumerator<AtomicCommand> PingSteps(Action<ProtocolMessage> onReply, ManualResetEventSlim done)
        {
            yield return new AtomicCommand
            {
                Command = _ => GuiCommand.Ping,
                Result = ExpectedType.Is<GuiAckMessage>(),
                OnExpectedResult = (result, msg) => onReply(msg),
            };
            // This runs only when the list advances past the command, so done is set after the
            // reply has been handled.
            done.Set();
        }
    }
}
