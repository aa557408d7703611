/*
 * Tests small helpers: CRCStream stamping and the CRC8 and sum checksums, and BoyerMoore search
 * with a start and a limit. It also covers LambdaStream passing through only chosen operations,
 * ObserverCollection unsubscribing, and BinaryHelper's big-endian, padding and Base64 helpers.
 */
using System;
using System.IO;
using System.Text;
using Common;
using Xunit;

namespace Tests.Common
{
    public class StreamAndBinaryTests
    {
        [Fact]
        public void CrcStreamStampsTheLastByteUnlessInhibited()
        {
            var output = new MemoryStream();
            // The last byte is a placeholder: CRCStream writes it as the CRC8 of the 11 bytes
            // before it, which is not 0x01.
            var packet = new byte[] { 0xB5, 0x00, 0x01, 0x46, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0xBE, 0x01 };
            new CRCStream(output).Write(packet, 0, packet.Length);
            var sent = output.ToArray();
            Assert.Equal(CRCStream.CRC8(packet, 0, 11), sent[11]);
            Assert.NotEqual(0x01, sent[11]);

            var plain = new MemoryStream();
            // With InhibitChksum set the bytes pass through untouched.
            new CRCStream(plain) { InhibitChksum = true }.Write(new byte[] { 1, 2, 3 }, 0, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, plain.ToArray());
        }

        [Fact]
        public void ChecksumsWrapAtTheirWidth()
        {
            var data = new byte[300];
            for (int i = 0; i < data.Length; i++) data[i] = 0xFF;
            // An empty range gives 0xFF.
            Assert.Equal(0xFF, CRCStream.CRC8(data, 0, 0));
            // 300 × 0xFF = 76500, which wraps to 212 in 8 bits and to 10964 in 16 bits, and fits
            // 32 bits whole.
            Assert.Equal(unchecked((byte)(300 * 0xFF)), CRCStream.CalculateChecksum8(data, 0, 300));
            Assert.Equal(unchecked((ushort)(300 * 0xFF)), CRCStream.CalculateChecksum16(data, 0, 300));
            Assert.Equal(300u * 0xFF, CRCStream.CalculateChecksum32(data, 0, 300));
            // Offset 299 with count 1 sums only the last byte.
            Assert.Equal(0xFF, CRCStream.CalculateChecksum16(data, 299, 1));
        }

        [Fact]
        public void BoyerMooreFindsThePatternWithinItsWindow()
        {
            var text = Encoding.ASCII.GetBytes("abc ***** FORD ***** abcabd");
            // In this text the runs of asterisks start at 4 and 15 and abd starts at 24; a third
            // argument of 5 moves the start past the first run, so the second is found.
            Assert.Equal(4, new BoyerMoore(Encoding.ASCII.GetBytes("*****"), text, 0, 0).Match());
            Assert.Equal(15, new BoyerMoore(Encoding.ASCII.GetBytes("*****"), text, 5, 0).Match());
            Assert.Equal(24, new BoyerMoore(Encoding.ASCII.GetBytes("abd"), text, 0, 0).Match());
            // A fourth argument of 20 stops the search before 24, so abd is not found; 0 searches
            // to the end.
            Assert.Equal(-1, new BoyerMoore(Encoding.ASCII.GetBytes("abd"), text, 0, 20).Match());
            Assert.Equal(-1, new BoyerMoore(Encoding.ASCII.GetBytes("GM"), text, 0, 0).Match());
        }

        [Fact]
        public void LambdaStreamDelegatesOnlyWhatItIsGiven()
        {
            var inner = new MemoryStream(new byte[] { 9, 8, 7 });
            var closed = false;
            var reading = (LambdaStream)LambdaStream.CreatePassthrough(inner, LambdaStream.Passthrough.READ | LambdaStream.Passthrough.GET_LENGTH);
            reading.CloseCallback = () => closed = true;
            var buf = new byte[3];
            Assert.True(reading.CanRead);
            Assert.False(reading.CanWrite);
            Assert.Equal(3, reading.Length);
            Assert.Equal(2, reading.Read(buf, 0, 2));
            Assert.Equal(new byte[] { 9, 8, 0 }, buf);
            // Write is not passed through, so the inner position stays at 2.
            reading.Write(buf, 0, 3);
            Assert.Equal(2, inner.Position);
            reading.Close();
            Assert.True(closed);
            // Close runs CloseCallback but leaves the inner stream open, so it still reads 7.
            Assert.Equal(7, inner.ReadByte());
        }

        [Fact]
        public void ObserverCollectionDispatchesUntilUnsubscribed()
        {
            var seen = "";
            var observers = new ObserverCollection<string>();
            var first = observers.Subscribe(s => seen += "1" + s);
            observers.Subscribe(s => seen += "2" + s);
            observers.Dispatch("a");
            first.Dispose();
            observers.Dispatch("b");
            observers.Dispose();
            observers.Dispatch("c");
            // Dispatch runs subscribers in subscription order. A disposed subscription, and then
            // the disposed collection, receive nothing more, and dispatching after Dispose does
            // not throw.
            Assert.Equal("1a2a2b", seen);
        }

        [Fact]
        public void BinaryHelperReadsAndWritesBigEndian()
        {
            var b = new byte[9];
            b.WriteBigEndianShort(0, 0x1234);
            b.WriteBigEndian3B(2, 0x000100);
            b.WriteBigEndianUInt(5, 0xDEADBEEF);
            Assert.Equal(new byte[] { 0x12, 0x34, 0x00, 0x01, 0x00, 0xDE, 0xAD, 0xBE, 0xEF }, b);
            Assert.Equal(0x1234, b.ReadBigEndianShort(0));
            Assert.Equal(256u, b.ReadBigEndian3B(2));
            Assert.Equal(0xDEADBEEF, b.ReadBigEndianUInt(5));
        }

        [Fact]
        public void PaddingAndBase64UrlRoundTrip()
        {
            Assert.Equal(8, BinaryHelper.Pad8ByteBoundary(new byte[1]).Length);
            Assert.Equal(16, BinaryHelper.Pad8ByteBoundary(new byte[16]).Length);
            Assert.Equal(new byte[] { 7, 0, 0, 0, 0, 0, 0, 0 }, BinaryHelper.Pad8ByteBoundary(new byte[] { 7 }));
            var data = new byte[] { 0xFB, 0xFF, 0xBF, 0x01 };
            // FB FF BF is +/+/ in plain Base64 and 01 is AQ==; the URL form swaps those symbols
            // and drops the padding.
            Assert.Equal("-_-_AQ", BinaryHelper.Base64URLEncode(data));
            Assert.Equal(data, BinaryHelper.Base64URLDecode("-_-_AQ"));
        }
    }
}
