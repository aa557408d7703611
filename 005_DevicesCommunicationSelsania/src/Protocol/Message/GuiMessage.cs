/*
 * Reads a received GUI packet from RawContent. Its header fields fall back to an empty string or
 * zero while the buffer is too short to hold them. ExpectedLength turns the length field into the
 * full packet size, and the log text decodes only the payload bytes actually read from the stream.
 */
using System;
using System.Linq;
using System.Text;
using Devices.Communication.Protocol.Message;
using Devices.Communication.Selsania.Protocol.Command;
using Common;

namespace Devices.Communication.Selsania.Protocol.Message
{
    public class GuiMessage : ProtocolMessage
    {
        /// <summary>
        /// The function with which the toolkit acknowledges the device's sleep notice.
        /// </summary>
        public static readonly ushort GUI_MESSAGE_CODE_SLEEP = GuiCommand.PutDongleIntoSleepMode.Function;

        /// <summary>
        /// Each getter checks the length first: the category needs 4 bytes, the function 6, the
        /// subfunction 8 and the length 10. Category decodes its single byte as text.
        /// </summary>
        public string Category { get { return IsShorterThan(4) ? string.Empty : Encoding.UTF8.GetString(RawContent, GuiHelper.PACKET_CATEGORY_OFFSET, 1); } }
        public ushort Type1 { get { return IsShorterThan(6) ? (ushort)0 : RawContent.ReadBigEndianShort(GuiHelper.PACKET_TYPE1_OFFSET); } }
        public ushort Type2 { get { return IsShorterThan(8) ? (ushort)0 : RawContent.ReadBigEndianShort(GuiHelper.PACKET_TYPE2_OFFSET); } }
        public ushort PayloadLength { get { return IsShorterThan(GuiHelper.PAYLOAD_LENGTH_OFFSET + 2) ? (ushort)0 : RawContent.ReadBigEndianShort(GuiHelper.PAYLOAD_LENGTH_OFFSET); } }

        /// <summary>
        /// Reports 12 until the length field is present, then the whole size: a length of 0x0024
        /// (36) gives 48.
        /// </summary>
        public override uint ExpectedLength { get { return (uint)PayloadLength + GuiHelper.MIN_PACKET_SIZE; } }

        public GuiMessage() : this(null, 0) { }
        public GuiMessage(byte[] inbuf, int bytesReadFromStream = 0)
            : base(inbuf, bytesReadFromStream)
        {
            // Set here so every subclass, all of which chain through this constructor, gets the
            // same setting.
            OmitRawContentInToString = true;
        }

        protected override string VirtualToString()
        {
            // Decodes at most the bytes read past the header. With PayloadLength 36 but only 20
            // bytes read, only 10 payload bytes are shown.
            string payload = PayloadLength == 0 ? string.Empty : Encoding.UTF8.GetString(RawContent,
                GuiHelper.PAYLOAD_BEGIN, Math.Min(PayloadLength, BytesReadFromStream - GuiHelper.PAYLOAD_BEGIN));
            return string.Format("{5} => {4}: Fcn {0:X} Sfn {1:X} PLn {2} PL: {3}", Type1, Type2, PayloadLength, payload, Category,
                base.VirtualToString());
        }

        protected bool IsShorterThan(int bytes)
        {
            return (RawContent == null) || RawContent.Length < bytes;
        }
    }
}
