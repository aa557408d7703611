using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Common;
using Devices.Communication;
using Devices.Communication.Devices;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using TunerSimulator;
using Xunit;

namespace Tests.Communication
{
    public class CommunicationDriverTests
    {
        [Fact]
        public void ATunerConnectsAnswersAndGetsItsProtocolBackWhenItReturns()
        {
            var tuner = new SimulatedTuner(0x1180, "TS000001", "2.50", "secret");
            tuner.Start();
            Environment.SetEnvironmentVariable("FTDI_SIMULATOR", tuner.Endpoint);
            var connected = new BlockingCollection<IProtocol>();
            var disconnected = new BlockingCollection<IProtocol>();
            // The callbacks do what DeviceWrapper's do with the protocol.
            CommunicationDriver.Init(
                proto => { proto.MaxMessagesPerCycle = 5; proto.ToggleLowLevelLogging(true, true); connected.Add(proto); },
                proto => { proto.Cancel(); proto.Dispose(); disconnected.Add(proto); },
                NullLog.Default, TestContainer.DI);
            try
            {
                IProtocol protocol, gone, back;
                Assert.True(connected.TryTake(out protocol, 5000));
                Assert.Equal("TS000001", protocol.DeviceDetails.SerialNumber);
                Assert.True(protocol.IsChannelOpen);
                Assert.IsType<GuiAckMessage>(Ping(protocol));

                tuner.Stop();
                CommunicationDriver.PromptToConnect(DeviceClasses.BT_SPP);
                Assert.True(disconnected.TryTake(out gone, 5000));
                Assert.Same(protocol, gone);
                Assert.True(SpinWait.SpinUntil(() => CommunicationDriver.IsDeviceFrozen(protocol), 5000));

                tuner.Start();
                CommunicationDriver.PromptToConnect(DeviceClasses.BT_SPP);
                Assert.True(connected.TryTake(out back, 5000));
                Assert.Same(protocol, back);
                Assert.False(CommunicationDriver.IsDeviceFrozen(protocol));
                Assert.IsType<GuiAckMessage>(Ping(protocol));
            }
            finally
            {
                CommunicationDriver.Shutdown();
                tuner.Stop();
                Environment.SetEnvironmentVariable("FTDI_SIMULATOR", null);
            }
        }

        /// <summary>
        /// Sends the GUI ping through a command list; the reply, or null.
        /// </summary>
        private static ProtocolMessage Ping(IProtocol protocol)
        {
            ProtocolMessage reply = null;
            var done = new ManualResetEventSlim();
            protocol.ModeHint = 1;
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
            done.Set();
        }
    }
}
