/*
 * Drives DeviceProtocol against FakeDevice, whose Respond turns each written command into reply
 * bytes and whose Written list keeps every write. The first test checks how commands are framed on
 * the wire. The rest run RunCommandList over an enumerator of AtomicCommand steps through the Run
 * helper. They check how replies, junk tolerance, timeouts, overrides, recovery, write failures
 * and Cancel decide whether the list finishes or aborts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using Xunit;
using static Tests.Communication.FakeDevice;

namespace Tests.Communication
{
    public class CommandListTests
    {
        [Fact]
        public void GuiCommandsAreFramedWithTheCrc8TailAndSerialCommandsAsRawBytes()
        {
            var device = new FakeDevice();
            var protocol = device.Connect();
            protocol.SendQuick(new GuiCommand('F') { Function = 11, Subfunction = 2, Payload = new byte[] { 0xAA, 0xBB } });
            protocol.SendQuick(GuiCommand.Ping);
            // Serial commands go out as given with no CRC: AndVal writes each ushort big-endian (2
            // becomes 0 2, 3 becomes 0 3) and AndChunk(data, 1, 2) copies bytes 1 and 2.
            protocol.SendQuick(SerialCommand.WriteFileChunk.AndVal((ushort)2).AndChunk(new byte[] { 9, 1, 2, 9 }, 1, 2).AndVal((ushort)3));
            protocol.SendQuick(new NopCommand());

            Assert.True(device.IsOpen);
            // NopCommand writes nothing, so four sends leave three writes.
            Assert.Equal(3, device.Written.Count);
            var first = new byte[] { 0xB5, 0, 0, (byte)'F', 0, 11, 0, 2, 0, 2, 0xAA, 0xBB, 0xBE, 0 };
            // Each GUI frame ends with the CRC8 of every byte before it; the expected frame
            // computes that last byte the same way.
            first[13] = CRCStream.CRC8(first, 0, 13);
            Assert.Equal(first, device.Written[0]);
            // The message index counts up from one command to the next.
            Assert.Equal(new byte[] { 0xB5, 0, 1, (byte)'S', 0, 1, 0, 0, 0, 0, 0xBE }, device.Written[1].Take(11));
            Assert.Equal(CRCStream.CRC8(device.Written[1], 0, 11), device.Written[1][11]);
            Assert.Equal(new byte[] { (byte)'M', (byte)'T', 0, 2, 1, 2, 0, 3 }, device.Written[2]);
        }

        /// <summary>
        /// Runs a command list on the protocol and waits for it: the steps it got through, and
        /// the Abort it ended with, if any.
        /// </summary>
        private class Run
        {
            public readonly List<string> Done = new List<string>();
            public AtomicCommand AbortedAt;
            public Exception AbortedWith;
            public bool Aborted;

            public Run(DeviceProtocol protocol, params AtomicCommand[] steps)
            {
                var finished = new ManualResetEventSlim();
                // Both the abort callback and the end of Steps set finished, so the constructor
                // returns on either outcome, and fails the test after 5 seconds otherwise.
                protocol.RunCommandList(_ => Steps(steps, finished), this, m => true, (cmd, ex) =>
                {
                    Aborted = true;
                    AbortedAt = cmd;
                    AbortedWith = ex;
                    finished.Set();
                });
                Assert.True(finished.Wait(5000));
            }

            private IEnumerator<AtomicCommand> Steps(AtomicCommand[] steps, ManualResetEventSlim finished)
            {
                foreach (var step in steps)
                {
                    yield return step;
                    // Recorded only when the list asks for the next step, so a step that aborts
                    // the list is never added to Done.
                    Done.Add(step.Order.ToString());
                }
                finished.Set();
            }
        }

        private static AtomicCommand Step<T>(int order, ProtocolCommand command, int junk = 0) where T : ProtocolMessage
        {
            // Each step expects a reply of type T and tolerates up to junk unexpected messages
            // before giving up.
            return new AtomicCommand { Order = order, Command = _ => command, Result = ExpectedType.Is<T>(), JunkMessageTolerance = junk };
        }

        [Fact]
        public void AStepSucceedsOnItsExpectedReplyAfterJunkWithinTolerance()
        {
            var device = new FakeDevice();
            // The device answers with three messages, and only the last one is built from the sent
            // bytes; a tolerance of 2 passes over the first two.
            device.Respond = sent => Join(Gui('S', 1, 0x5A5A), Gui('S', 1, 0x0E01), Gui('S', sent[5], 0x55AA));
            var protocol = device.Connect();
            protocol.ModeHint = 1;
            ProtocolMessage reply = null;
            var step = Step<GuiAckMessage>(1, GuiCommand.ReadDongleInformationAndVersion, junk: 2);
            step.OnExpectedResult = (result, msg) => reply = msg;

            var run = new Run(protocol, step);
            Assert.False(run.Aborted);
            Assert.Equal(new[] { "1" }, run.Done);
            Assert.Equal(11, ((GuiAckMessage)reply).Type1);
            // MostRecentMessage holds the reply that satisfied the step.
            Assert.Same(reply, protocol.MostRecentMessage);
        }

        [Fact]
        public void JunkPastToleranceAbortsAndStopsTheList()
        {
            var device = new FakeDevice();
            device.Respond = sent => Join(Gui('S', 1, 0x5A5A), Gui('S', 1, 0x0E01), Gui('S', sent[5], 0x55AA));
            var protocol = device.Connect();
            protocol.ModeHint = 1;
            var results = new List<CommandResult>();
            var first = Step<GuiAckMessage>(1, GuiCommand.ReadDongleInformationAndVersion, junk: 1);
            // The override sees each result and returns it unchanged, so the default decision
            // stands.
            first.DispositionOverride = (result, msg) => { results.Add(result); return result; };

            var run = new Run(protocol, first, Step<GuiAckMessage>(2, GuiCommand.Ping));
            // With a tolerance of 1 the same replies yield EarlyRetryFail twice, and the list
            // aborts at the first step with no exception; the second step is never sent.
            Assert.True(run.Aborted);
            Assert.Same(first, run.AbortedAt);
            Assert.Null(run.AbortedWith);
            Assert.Empty(run.Done);
            Assert.Equal(new List<CommandResult> { CommandResult.EarlyRetryFail, CommandResult.EarlyRetryFail }, results);
            Assert.Single(device.Written);
        }

        [Fact]
        public void ATimeoutGoesToTheOverrideAndLeavesATimeoutMessage()
        {
            var device = new FakeDevice();
            var protocol = device.Connect();
            CommandResult seen = CommandResult.Success;
            // Nothing responds, so the step can only end through its Timeout.
            var step = Step<SerialAckMessage>(1, SerialCommand.Ping.Timeout(100));
            step.DispositionOverride = (result, msg) => { seen = result; return result; };

            var run = new Run(protocol, step);
            Assert.True(run.Aborted);
            Assert.Equal(CommandResult.Timeout, seen);
            Assert.IsType<TimeoutMessage>(protocol.MostRecentMessage);

            // The override can turn the timeout into a success.
            step.DispositionOverride = (result, msg) => CommandResult.Success;
            Assert.False(new Run(protocol, step).Aborted);
        }

        [Fact]
        public void RecoverOnFailureCarriesTheListOnToTheNextStep()
        {
            var device = new FakeDevice();
            device.Respond = sent => sent[0] == 0xB5 ? Gui('E', 1, 0x0E01) : new byte[] { 0x78 };
            var protocol = device.Connect();
            var first = Step<GuiAckMessage>(1, GuiCommand.Ping);
            // GUI frames get an 'E' reply and serial commands a single byte; RecoverOnFailure
            // accepts the early failure on a GuiMessage, so the list goes on and step 1 still
            // counts as done.
            first.RecoverOnFailure = (result, msg) => result == CommandResult.EarlyRetryFail && msg is GuiMessage;

            var run = new Run(protocol, first, Step<SerialAckMessage>(2, SerialCommand.Ping));
            Assert.False(run.Aborted);
            Assert.Equal(new[] { "1", "2" }, run.Done);
        }

        [Fact]
        public void SerialRepliesAreReadIntoTheirHostAndTheRestIsHeldForTheNextStep()
        {
            var device = new FakeDevice();
            var eeprom = new byte[] { 1, 2, 3, 4 };
            // The read reply is the four EEPROM bytes followed by 0 10.
            device.Respond = sent => sent[0] == (byte)'R' ? Join(eeprom, new byte[] { 0, 10 }) : null;
            var protocol = device.Connect();
            protocol.ModeHint = 2;
            var chunk = new SerialChunkMessage(4);
            ushort sum = 0;
            var read = new AtomicCommand { Order = 1, Command = _ => SerialCommand.ReadEeprom.AndVal((ushort)0).AndVal((ushort)4), Result = PopulateThis.Instance(chunk) };
            // PopulateThis fills chunk with exactly its four bytes and leaves the last two
            // buffered; this NopCommand step sends nothing and reads them as a UShortMessage with
            // ID 10.
            var checksum = Step<UShortMessage>(2, new NopCommand());
            checksum.OnExpectedResult = (result, msg) => sum = ((UShortMessage)msg).ID;

            var run = new Run(protocol, read, checksum);
            Assert.False(run.Aborted);
            Assert.Equal(eeprom, chunk.RawContent);
            Assert.Equal(10, sum);
        }

        [Fact]
        public void AFailedWriteAbortsWithItsException()
        {
            var device = new FakeDevice();
            // Every write throws, and the abort callback receives that IOException.
            device.Respond = sent => { throw new IOException("unplugged"); };
            var protocol = device.Connect();

            var run = new Run(protocol, Step<SerialAckMessage>(1, SerialCommand.Ping));
            Assert.True(run.Aborted);
            Assert.Equal("unplugged", run.AbortedWith.Message);
        }

        [Fact]
        public void CancelAbortsTheRunningList()
        {
            var device = new FakeDevice();
            var protocol = device.Connect();
            var waiting = new ManualResetEventSlim();
            var aborted = new ManualResetEventSlim();
            Exception reason = null;
            // waiting is set once the list has started the enumerator, so Cancel arrives while the
            // list is running; no filter is given here.
            protocol.RunCommandList(_ => Waits(waiting), this, null, (cmd, ex) => { reason = ex; aborted.Set(); });
            Assert.True(waiting.Wait(5000));
            protocol.Cancel();
            Assert.True(aborted.Wait(5000));
            Assert.IsType<OperationCanceledException>(reason);
        }

        private static IEnumerator<AtomicCommand> Waits(ManualResetEventSlim waiting)
        {
            waiting.Set();
            // The condition never turns true, so this step can only end through Cancel.
            yield return AtomicCommand.WaitFor(() => false);
        }
    }
}
