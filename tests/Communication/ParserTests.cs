/*
 * Tests how received bytes become protocol messages. Parsers are fed a stream holding one packet,
 * and the injected message collector is fed by a fake device whose data arrives in arbitrary
 * chunks. Collect wires a collector to the device so every delivered message lands in a list, and
 * the mode hint given to it decides which packet families are expected. The tests cover class
 * selection and field decoding for GUI packets, reassembly of split and misaligned input, data
 * acquisition samples, throttling, boot loader banners, and single-byte serial replies that can be
 * sized ahead by an expected type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.PC.Devices.Serial;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Message;
using Xunit;
using static Tests.Communication.FakeDevice;

namespace Tests.Communication
{
    public class ParserTests
    {
        /// <summary>
        /// The program's collector over a fake device, with every message it delivers.
        /// </summary>
        private static IMessageCollector Collect(FakeDevice device, long mode, List<ProtocolMessage> into)
        {
            // A new collector is made per call, so tests share no buffered bytes or handlers.
            var collector = TestContainer.DI.New<IMessageCollector>();
            collector.ModeHint = mode;
            collector.MessageReceived += into.Add;
            // The mode and the handler are set before following the device, so every byte sent
            // afterwards is parsed with them in place.
            collector.Follow(device.Data, device);
            return collector;
        }

        [Fact]
        public void EachGuiPacketBecomesItsMostSpecificMessageClass()
        {
            // Each case pairs a packet with the name of the class the parser must produce. The
            // order matters, because the checks after the loop index the parsed list; for example,
            // parsed[5] is the percent packet and parsed[9] the XML header.
            var cases = new[]
            {
                Tuple.Create(Gui('S', 7, 0x55AA), "GuiAckMessage"),
                Tuple.Create(Gui('S', 12, 0x55DE), "GuiFunctionCompleteMessage"),
                Tuple.Create(Gui('S', 1, 0x5A5A), "GuiIdleMessage"),
                Tuple.Create(Gui('S', 13, 0x5A50), "GuiWaitingForPromptResponseMessage"),
                Tuple.Create(Gui('E', 13, 0x5A50), "GuiWaitingForErrorResponseMessage"),
                Tuple.Create(Gui('S', 4, 50), "GuiPercentCompleteMessage"),
                Tuple.Create(Gui('S', 11, 0, 0, 11, 0, 3, 0, 1), "GuiLastResultsMessage"),
                Tuple.Create(Gui('M', 0, 0, (byte)'h', (byte)'i'), "GuiCustomTextMessage"),
                Tuple.Create(Gui('M', 9, 0), "GuiEnumerationMessage"),
                Tuple.Create(Gui('S', 16, 0x7000, 0, 0, 0, 5, 0, 1, 0x10, 0), "GuiXmlHeaderMessage"),
                Tuple.Create(Gui('S', 16, 0x7001, (byte)'<', (byte)'a', (byte)'>'), "GuiXmlPageMessage"),
                Tuple.Create(Gui('S', 8, 7, 0, 0, 0x10, 0, 0, 1, 0xAB), "GuiLiveTuneMessage"),
                Tuple.Create(Gui('P', 2, 5), "GuiPromptMessage"),
                Tuple.Create(Gui('S', 1, 0x0E05), "GuiMessage"),
            };
            // One parser instance serves every case, so nothing it keeps from one packet may
            // change how the next is parsed.
            var parser = new GuiPacketParser(NullLog.Default);
            var parsed = cases.Select(c =>
            {
                var stream = Stream(c.Item1);
                // Each packet must come out complete from a single Parse call.
                var message = parser.Parse(stream, null);
                Assert.Equal(c.Item2, message.GetType().Name);
                Assert.Equal(c.Item1, message.RawContent);
                Assert.False(message.IsPartial);
                // The test treats Length as the count of bytes still unread, so zero means the
                // parser consumed exactly one packet and nothing beyond it.
                Assert.Equal(0, stream.Length);
                Assert.True(message.IsWellFormed());
                return message;
            }).ToList();

            // These field checks follow the case order: index 6 is the last-results packet, 7 the
            // custom text "hi", 10 the page "<a>" and 11 the live tune packet with its one data
            // byte.
            Assert.Equal(50, ((GuiPercentCompleteMessage)parsed[5]).PercentComplete);
            Assert.Equal(3u, ((GuiLastResultsMessage)parsed[6]).LastSubfunction);
            Assert.Equal("hi", ((GuiCustomTextMessage)parsed[7]).Message);
            Assert.Equal(5u, ((GuiXmlHeaderMessage)parsed[9]).XmlLength);
            Assert.Equal(1, ((GuiXmlHeaderMessage)parsed[9]).XmlPageCount);
            Assert.Equal("<a>", ((GuiXmlPageMessage)parsed[10]).Xml);
            Assert.Equal(new byte[] { 0xAB }, ((GuiLiveTuneMessage)parsed[11]).Data);
            // A percent message wrapped around other traffic is not well formed.
            Assert.False(new GuiPercentCompleteMessage(cases[0].Item1).IsWellFormed());
        }

        private static Stream Stream(byte[] bytes)
        {
            // The checks on Length after parsing rely on this stream reporting the unread
            // remainder.
            var stream = new TypewriterMemoryStream();
            stream.Write(bytes, 0, bytes.Length);
            return stream;
        }

        [Fact]
        public void GuiPacketsSplitAcrossReadsAndMisalignedAreReassembled()
        {
            var device = new FakeDevice();
            var messages = new List<ProtocolMessage>();
            Collect(device, 1, messages);
            // The page is fed in three chunks: the first 5 bytes, the next 9, and the rest from
            // byte 14 joined to a whole function-complete packet. No message may appear before the
            // third send, and then both appear in order.
            var page = Gui('S', 16, 0x7001, Encoding.UTF8.GetBytes("<slots>1</slots>"));
            device.Send(page.Take(5).ToArray());
            device.Send(page.Skip(5).Take(9).ToArray());
            Assert.Empty(messages);
            device.Send(page.Skip(14).Concat(Gui('S', 16, 0x55DE)).ToArray());
            Assert.Equal(new[] { typeof(GuiXmlPageMessage), typeof(GuiFunctionCompleteMessage) }, messages.Select(m => m.GetType()));
            Assert.Equal("<slots>1</slots>", ((GuiXmlPageMessage)messages[0]).Xml);

            // With no mode named, garbage in front of a packet is skipped.
            var misaligned = new FakeDevice();
            var found = new List<ProtocolMessage>();
            // Exactly one message must arrive, so the skipped bytes produce no message of their
            // own.
            Collect(misaligned, MessageStreamReader.MODE_INDETERMINATE, found);
            misaligned.Send(Join(new byte[] { 0x01, 0x02, 0x03 }, Gui('S', 7, 0x55AA)));
            Assert.IsType<GuiAckMessage>(Assert.Single(found));
        }

        [Fact]
        public void StrayBytesBeforeAGuiPacketAreSkippedInGuiMode()
        {
            var device = new FakeDevice();
            var messages = new List<ProtocolMessage>();
            Collect(device, 1, messages);
            // In GUI mode the three stray bytes are dropped without a message of their own. Only
            // two messages arrive for the two packets, in the order they were sent.
            device.Send(Join(new byte[] { 0x01, 0x02, 0x03 }, Gui('S', 7, 0x55AA)));
            device.Send(Gui('S', 12, 0x55DE));
            Assert.Equal(new[] { typeof(GuiAckMessage), typeof(GuiFunctionCompleteMessage) }, messages.Select(m => m.GetType()));
        }

        [Fact]
        public void GuiUnderstoodLeavesABadCategoryUnread()
        {
            // These twelve bytes carry 'X' where the category goes. Understood must reject them
            // without consuming anything, which leaves Length at 12.
            var stream = Stream(new byte[] { 0xB5, 0, 1, (byte)'X', 0, 1, 0, 0, 0, 0, 0xBE, 0 });
            Assert.False(new GuiPacketParser(NullLog.Default).Understood(stream));
            Assert.Equal(12, stream.Length);
        }

        [Fact]
        public void DaqSamplesAreReadWhole()
        {
            var device = new FakeDevice();
            var messages = new List<ProtocolMessage>();
            Collect(device, 1, messages);
            // A 14-byte sample is sent as its first 13 bytes, then the last byte plus a second
            // full copy. Nothing is delivered while one byte is missing; after that, both samples
            // come out whole.
            var sample = new byte[] { (byte)'D', (byte)'A', 0, 0, 1, 0, 2, 1, 0, 0, 0x12, 0x34, 0xCA, 0xFE };
            device.Send(sample.Take(13).ToArray());
            Assert.Empty(messages);
            device.Send(sample.Skip(13).Concat(sample).ToArray());
            Assert.Equal(2, messages.Count);
            var daq = Assert.IsType<DaqMessage>(messages[0]);
            Assert.Equal(256u, daq.Timestamp);
            Assert.Equal(1, daq.PidMode);
            Assert.Equal(0x1234u, daq.Pid);
            Assert.Equal(sample, daq.RawContent);
        }

        [Fact]
        public void ThrottlingKeepsOnlyTheLastQueuedPacket()
        {
            var device = new FakeDevice();
            var messages = new List<ProtocolMessage>();
            var collector = Collect(device, 1, messages);
            // With at most two messages per cycle and five packets queued in one send, the first
            // two are delivered and, of the remaining three, only the last. Type2 therefore reads
            // 1, 2, 5.
            collector.MaxMessagesPerCycle = 2;
            device.Send(Join(Gui('S', 1, 1), Gui('S', 1, 2), Gui('S', 1, 3), Gui('S', 1, 4), Gui('S', 1, 5)));
            Assert.Equal(new ushort[] { 1, 2, 5 }, messages.Select(m => ((GuiMessage)m).Type2));
        }

        [Fact]
        public void BootLoaderBannersAreFoundAlignedOrNot()
        {
            var device = new FakeDevice();
            var messages = new List<ProtocolMessage>();
            Collect(device, 3, messages);
            // Banner and ready text in one send yield two messages: the banner, with its inner
            // text stripped of the asterisks and padding, then the ready message.
            device.Send(Encoding.ASCII.GetBytes("*****  FORD FUIL V2.50 ***** Ready to receive the S file.."));
            Assert.Equal("FORD FUIL V2.50", Assert.IsType<BootLoaderMessage>(messages[0]).InnerMessage);
            Assert.IsType<BootLoaderReadyMessage>(messages[1]);

            messages.Clear();
            device.Send(Encoding.ASCII.GetBytes("garbage*****    HD CRTX V1.07 ***** !!! Programming Complete !!! "));
            // The bytes in front of the banner come out first, as an unknown message holding
            // exactly those bytes.
            Assert.Equal("garbage", Encoding.ASCII.GetString(Assert.IsType<UnknownMessage>(messages[0]).RawContent));
            Assert.Equal("HD CRTX V1.07", Assert.IsType<BootLoaderMessage>(messages[1]).InnerMessage);
            Assert.IsType<BootLoaderProgrammingCompleteMessage>(messages[2]);

            // Garbage outside ASCII is reported whole, by its bytes, before the banner.
            messages.Clear();
            var noisy = new byte[] { 0xC3, 0xA9, 0xE2, 0x82, 0xAC };
            device.Send(Join(noisy, Encoding.ASCII.GetBytes("*****    HD CRTX V1.07 ***** !!! Programming Complete !!! ")));
            Assert.Equal(noisy, Assert.IsType<UnknownMessage>(messages[0]).RawContent);
            Assert.Equal("HD CRTX V1.07", Assert.IsType<BootLoaderMessage>(messages[1]).InnerMessage);

            // Without any banner, the bytes that cannot begin one are reported once and dropped.
            var noise = Stream(Enumerable.Range(0, 58).Select(i => (byte)('a' + i % 26)).ToArray());
            // 58 letters contain no banner. The parser reports 30 of them as unknown and leaves 58
            // - 30 = 28 in the stream.
            var unknown = new BootLoaderPacketParser().Parse(noise, null);
            Assert.Equal(30, unknown.RawContent.Length);
            Assert.Equal(28, noise.Length);
        }

        [Fact]
        public void SerialRepliesAreReadByteByByteOrSizedAhead()
        {
            var device = new FakeDevice();
            var messages = new List<ProtocolMessage>();
            // In indeterminate mode each single byte sent is a complete reply and becomes its own
            // message.
            var collector = Collect(device, MessageStreamReader.MODE_INDETERMINATE, messages);
            device.Send(0x78);
            device.Send(0x86);
            Assert.True(Assert.IsType<SerialAckMessage>(messages[0]).Pass);
            Assert.Equal(FailStateTypes.SERIAL_FAIL_STATE, Assert.IsType<FailStateMessage>(messages[1]).FailState);

            // In mode 2 a reply is held back until the expected type sizes it.
            messages.Clear();
            collector.ModeHint = 2;
            // Two bytes for a ushort reply and one for an ack arrive together and wait unparsed.
            device.Send(0x12, 0x34, 0x78);
            Assert.Empty(messages);
            // Naming UShortMessage sizes the next reply, so the first two bytes become ID 0x1234.
            // The leftover byte waits for the next Preconfigure, which reads it as an ack.
            collector.Preconfigure(null, typeof(UShortMessage), 1000);
            Assert.Equal(0x1234, Assert.IsType<UShortMessage>(Assert.Single(messages)).ID);
            collector.Preconfigure(null, typeof(SerialAckMessage), 1000);
            Assert.IsType<SerialAckMessage>(messages[1]);

            // In another mode a result host is filled all the same.
            collector.ModeHint = 1;
            // A preconfigured host message is filled in place: the collector delivers that very
            // object, carrying the received packet's fields.
            var host = new GuiMessage(new byte[12]);
            collector.Preconfigure(host, typeof(GuiMessage), 1000);
            device.Send(Gui('S', 7, 0x55AA));
            Assert.Same(host, messages[2]);
            Assert.Equal(0x55AA, host.Type2);
        }
    }
}
