/*
 * Status-category GUI packet with subfunction 0x7000 and a payload that announces an XML transfer.
 * It gives the total XML length, the page count and the page size, read big-endian from offsets
 * 10, 14 and 16. Each getter returns 0 until at least 20 bytes have been read, so the default
 * 12-byte message reads as all zeros.
 */
using Common;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Parser.Factory;

namespace Devices.Communication.Selsania.Protocol.Message
{
    [MatchOnCategory(GuiMessageCategory.StatusMessage)]
    [MatchOnSubfunction(0x7000)]
    [MatchOnHasPayload]
    public class GuiXmlHeaderMessage : GuiMessage
    {
        /// <summary>
        /// The function with which the toolkit acknowledges a menu wizard screen's header and
        /// pages.
        /// </summary>
        public static readonly ushort GUI_MESSAGE_CODE = GuiCommand.CustomMenuWizardMode.Function;

        public uint XmlLength
        {
            get { return BytesReadFromStream < 20 ? 0 : BinaryHelper.ReadBigEndianUInt(RawContent, 10); }
        }

        public ushort XmlPageCount
        {
            // The cast gives the 0 branch the same ushort type as the read.
            get { return BytesReadFromStream < 20 ? (ushort) 0 : BinaryHelper.ReadBigEndianShort(RawContent, 14); }
        }

        public ushort XmlPageSize
        {
            get { return BytesReadFromStream < 20 ? (ushort) 0 : BinaryHelper.ReadBigEndianShort(RawContent, 16); }
        }

        public GuiXmlHeaderMessage() : base(new byte[12], 0)
        {
        }

        public GuiXmlHeaderMessage(byte[] buffer) : base(buffer, 0)
        {
        }

        public override bool IsWellFormed()
        {
            // Exactly 20 bytes are needed: ten header bytes, a 4-byte length and two 2-byte
            // counts. The subfunction must also be 0x7000 and the category must start with 'S'.
            return BytesReadFromStream == 20 &&
                   Type2 == 0x7000 && Category[0] == 'S';
        }
    }
}
