/*
 * Wraps another stream and passes reads, seeks, length, position and flush calls straight through
 * to it. Write first overwrites the last byte of the written range with a CRC-8 of the bytes
 * before it, unless InhibitChksum is set. The static CRC8 and additive checksum helpers also work
 * alone on any byte range. The forwarding members rely on PipedStream being set, as the
 * constructor does.
 */
using System;
using System.IO;

namespace Common
{
	public class CRCStream : Stream
	{
        /// <summary>
        /// Lookup table for CRC8, indexed by the running CRC XORed with the next data byte.
        /// </summary>
        private static byte[] CRC8_LOOKUP = new byte[]
		{
			0x00, 0x1D, 0x3A, 0x27, 0x74, 0x69, 0x4E, 0x53, 0xE8, 0xF5, 0xD2, 0xCF, 0x9C, 0x81, 0xA6, 0xBB,
    		0xCD, 0xD0, 0xF7, 0xEA, 0xB9, 0xA4, 0x83, 0x9E, 0x25, 0x38, 0x1F, 0x02, 0x51, 0x4C, 0x6B, 0x76,
    		0x87, 0x9A, 0xBD, 0xA0, 0xF3, 0xEE, 0xC9, 0xD4, 0x6F, 0x72, 0x55, 0x48, 0x1B, 0x06, 0x21, 0x3C,
    		0x4A, 0x57, 0x70, 0x6D, 0x3E, 0x23, 0x04, 0x19, 0xA2, 0xBF, 0x98, 0x85, 0xD6, 0xCB, 0xEC, 0xF1,
    		0x13, 0x0E, 0x29, 0x34, 0x67, 0x7A, 0x5D, 0x40, 0xFB, 0xE6, 0xC1, 0xDC, 0x8F, 0x92, 0xB5, 0xA8,
    		0xDE, 0xC3, 0xE4, 0xF9, 0xAA, 0xB7, 0x90, 0x8D, 0x36, 0x2B, 0x0C, 0x11, 0x42, 0x5F, 0x78, 0x65,
    		0x94, 0x89, 0xAE, 0xB3, 0xE0, 0xFD, 0xDA, 0xC7, 0x7C, 0x61, 0x46, 0x5B, 0x08, 0x15, 0x32, 0x2F,
    		0x59, 0x44, 0x63, 0x7E, 0x2D, 0x30, 0x17, 0x0A, 0xB1, 0xAC, 0x8B, 0x96, 0xC5, 0xD8, 0xFF, 0xE2,
    		0x26, 0x3B, 0x1C, 0x01, 0x52, 0x4F, 0x68, 0x75, 0xCE, 0xD3, 0xF4, 0xE9, 0xBA, 0xA7, 0x80, 0x9D,
    		0xEB, 0xF6, 0xD1, 0xCC, 0x9F, 0x82, 0xA5, 0xB8, 0x03, 0x1E, 0x39, 0x24, 0x77, 0x6A, 0x4D, 0x50,
    		0xA1, 0xBC, 0x9B, 0x86, 0xD5, 0xC8, 0xEF, 0xF2, 0x49, 0x54, 0x73, 0x6E, 0x3D, 0x20, 0x07, 0x1A,
    		0x6C, 0x71, 0x56, 0x4B, 0x18, 0x05, 0x22, 0x3F, 0x84, 0x99, 0xBE, 0xA3, 0xF0, 0xED, 0xCA, 0xD7,
    		0x35, 0x28, 0x0F, 0x12, 0x41, 0x5C, 0x7B, 0x66, 0xDD, 0xC0, 0xE7, 0xFA, 0xA9, 0xB4, 0x93, 0x8E,
    		0xF8, 0xE5, 0xC2, 0xDF, 0x8C, 0x91, 0xB6, 0xAB, 0x10, 0x0D, 0x2A, 0x37, 0x64, 0x79, 0x5E, 0x43,
    		0xB2, 0xAF, 0x88, 0x95, 0xC6, 0xDB, 0xFC, 0xE1, 0x5A, 0x47, 0x60, 0x7D, 0x2E, 0x33, 0x14, 0x09,
    		0x7F, 0x62, 0x45, 0x58, 0x0B, 0x16, 0x31, 0x2C, 0x97, 0x8A, 0xAD, 0xB0, 0xE3, 0xFE, 0xD9, 0xC4
		};

        public Stream PipedStream { get; set; }
        /// <summary>
        /// When true, Write forwards the bytes as given instead of stamping the CRC into the last
        /// one.
        /// </summary>
        public Boolean InhibitChksum { get; set; }

        public CRCStream(Stream output)
            : base()
        {
            PipedStream = output;
            InhibitChksum = false;
        }

        /// <summary>
        /// Starts from 0xFF and, for each byte, replaces the CRC with the complement of the table
        /// entry at (crc XOR byte); an empty range (count 0) returns 0xFF unchanged.
        /// </summary>
        public static byte CRC8(Byte[] buffer, int offset, int count)
        {
            int nTemp;
            Byte crc = 0xFF;

            for (int i = offset; i < offset + count; i++)
            {
                // The masks keep the table index within 0..255.
                nTemp = ((crc & 0xFF) ^ (buffer[i] & 0xFF)) & 0xFF;
                crc = (Byte)~CRC8_LOOKUP[nTemp];
            }
            return crc;
        }

        public static UInt32 CRC32(Byte[] buffer, int offset, int count)
        {
            return 0;
        }

        /// <summary>
        /// Plain byte sum that wraps at 256: bytes 0xFF and 0x02 give 0x01.
        /// </summary>
        public static Byte CalculateChecksum8(Byte[] buffer, int offset, int count)
        {
            Byte chksum = 0;

            for (int i = offset; i < offset + count; i++)
            {
                chksum += buffer[i];
            }

            return chksum;
        }

        /// <summary>
        /// The same sum, wrapping at 65536: bytes 0xFF and 0x02 give 0x0101.
        /// </summary>
        public static UInt16 CalculateChecksum16(Byte[] buffer, int offset, int count)
        {
            UInt16 chksum = 0;

            for (int i = offset; i < offset + count; i++)
            {
                chksum += buffer[i];
            }

            return chksum;
        }

        /// <summary>
        /// The same sum, wrapping at 2^32.
        /// </summary>
        public static UInt32 CalculateChecksum32(Byte[] buffer, int offset, int count)
        {
            UInt32 chksum = 0;

            for (int i = offset; i < offset + count; i++)
            {
                chksum += buffer[i];
            }

            return chksum;
        }


        
        public override bool CanRead
        {
            get { return PipedStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return PipedStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return PipedStream.CanWrite; }
        }

        public override long Length
        {
            get { return PipedStream.Length; }
        }

        public override long Position
        {
            get
            {
                return PipedStream.Position;
            }
            set
            {
                PipedStream.Position = value;
            }
        }

        public override void Flush()
        {
            PipedStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return PipedStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return PipedStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            PipedStream.SetLength(value);
        }

        /// <summary>
        /// Changes the caller's buffer, so callers must reserve the last byte of the range for the
        /// CRC and pass a count of at least 1.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!InhibitChksum)
            {
                // With offset 0 and count 5, the CRC of bytes 0 to 3 is written into byte 4, and
                // then all 5 bytes are forwarded.
                buffer[offset + count - 1] = CRC8(buffer, offset, count - 1);
            }

            if (PipedStream != null)
            {
                PipedStream.Write(buffer, offset, count);
            }
        }
	}
}
