/*
 * Extension helpers that read and write 16-, 24- and 32-bit unsigned values most significant byte
 * first, plus zero padding to 8-byte multiples and Base64 that uses - and _ and has no padding.
 */
using System;

namespace Common
{
    /// <summary>
    /// Big-endian reads and writes on byte buffers, 8-byte padding and URL-safe Base64.
    /// </summary>
    public static class BinaryHelper
    {
        public static ushort ReadBigEndianShort(this byte[] b, int offset)
        {
            return (ushort)((b[offset] << 8) | b[offset + 1]);
        }

        public static uint ReadBigEndian3B(this byte[] b, int offset)
        {
            return (uint)((b[offset] << 16) | (b[offset + 1] << 8) | b[offset + 2]);
        }

        public static uint ReadBigEndianUInt(this byte[] b, int offset)
        {
            // The first byte is cast to uint before the shift so the whole result stays unsigned;
            // for example DE AD BE EF gives 0xDEADBEEF.
            return ((uint)b[offset] << 24) | ReadBigEndian3B(b, offset + 1);
        }

        public static void WriteBigEndianShort(this byte[] b, int offset, ushort value)
        {
            b[offset] = (byte)(value >> 8);
            b[offset + 1] = (byte)value;
        }

        public static void WriteBigEndian3B(this byte[] b, int offset, uint value)
        {
            b[offset] = (byte)(value >> 16);
            // Bits above 24 are dropped: value >> 16 keeps bits 16 to 23 after the byte cast, and
            // the ushort cast keeps the low 16.
            WriteBigEndianShort(b, offset + 1, (ushort)value);
        }

        public static void WriteBigEndianUInt(this byte[] b, int offset, uint value)
        {
            b[offset] = (byte)(value >> 24);
            WriteBigEndian3B(b, offset + 1, value);
        }

        /// <summary>
        /// Zero-pads the data up to the next multiple of 8 bytes (block cipher size).
        /// </summary>
        public static byte[] Pad8ByteBoundary(byte[] data)
        {
            // Rounds up: 1 byte gives 8, 16 gives 16, and an empty array gives an empty result.
            var padded = new byte[(data.Length + 7) / 8 * 8];
            Array.Copy(data, padded, data.Length);
            return padded;
        }

        public static string Base64URLEncode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Base64URLDecode(string text)
        {
            var s = text.Trim().Replace('-', '+').Replace('_', '/');
            // Restores the padding the encoder strips: a length of 6 needs (4 - 2) % 4 = 2 '='
            // characters, and a multiple of 4 needs none.
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
