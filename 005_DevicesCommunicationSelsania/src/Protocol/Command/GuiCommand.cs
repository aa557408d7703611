/*
 * Builds, serialises and parses framed GUI-protocol commands. Each packet has a 10-byte header
 * written by GuiHelper, an optional payload and a fixed two-byte tail. The header holds the header
 * byte, message index, category, function, subfunction and payload length. Every static property
 * and factory method returns a fresh GuiCommand, so a caller can set Payload or other fields on
 * the result without affecting later uses. WriteToBuffer emits exactly PacketSize bytes, and the
 * byte-array constructor reverses it, checking the leading byte and that the length field agrees
 * with the array size. Label, when set, replaces the numeric form in log output.
 */
using System;
using System.Linq;
using System.Text;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Common;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Protocol.Command
{
    public class GuiCommand : ProtocolCommand
    {
        public GuiMessageCategory Category { get; set; }
        public ushort Function { get; set; }
        public ushort Subfunction { get; set; }
        /// <summary>
        /// Null means no payload: PayloadLength then reports 0 and WriteToBuffer skips the copy.
        /// </summary>
        public byte[] Payload { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Derived on every read from Payload, so the header's length field follows whatever array
        /// is currently assigned.
        /// </summary>
        public ushort PayloadLength { get { return Payload == null ? (ushort)0 : (ushort)Payload.Length; } }

        /// <summary>
        /// Header plus tail plus payload: a 5-byte payload gives 10 + 2 + 5 = 17 bytes, the same
        /// count WriteToBuffer returns.
        /// </summary>
        public override int PacketSize { get { return GuiHelper.GetPacketSize(PayloadLength); } }

        /// <summary>
        /// Each getter builds a new instance, so changing a returned command never alters what the
        /// next access yields. Ping is the only entry in this table with category 'S'; the rest use
        /// 'F'. Label supplies the name printed in logs.
        /// </summary>
        public static GuiCommand Ping { get { return new GuiCommand('S') { Function = 1, Subfunction = 0, Label = "Ping" }; } }
        public static GuiCommand ReturnToMainLoop { get { return new GuiCommand('F') { Function = 1, Subfunction = 0, Label = "ReturnToMainLoop" }; } }
        public static GuiCommand ReadVehicle { get { return new GuiCommand('F') { Function = 2, Subfunction = 7, Label = "ReadVehicle" }; } }
        public static GuiCommand BuildVehicleFile { get { return new GuiCommand('F') { Function = 3, Subfunction = 0, Label = "BuildVehicleFile" }; } }
        public static GuiCommand ProgramVehicle { get { return new GuiCommand('F') { Function = 4, Subfunction = 7, Label = "ProgramVehicle" }; } }
        /// <summary>
        /// Several entries share function 5 and differ only in Subfunction (1, 2, 6, 10, 14, 15),
        /// so both fields are needed to tell these commands apart.
        /// </summary>
        public static GuiCommand DAQStart { get { return new GuiCommand('F') { Function = 5, Subfunction = 1, Label = "DAQStart" }; } }
        public static GuiCommand DAQStop { get { return new GuiCommand('F') { Function = 5, Subfunction = 2, Label = "DAQStop" }; } }
        public static GuiCommand DAQRequestAvailablePIDs { get { return new GuiCommand('F') { Function = 5, Subfunction = 6, Label = "DAQRequestAvailablePIDs" }; } }
        public static GuiCommand DAQConfigure { get { return new GuiCommand('F') { Function = 5, Subfunction = 10, Label = "DAQConfigure" }; } }
        public static GuiCommand AutoLogEnable { get { return new GuiCommand('F') { Function = 5, Subfunction = 14, Label = "AutoLogEnable" }; } }
        public static GuiCommand AutoLogDisable { get { return new GuiCommand('F') { Function = 5, Subfunction = 15, Label = "AutoLogDisable" }; } }
        public static GuiCommand RecoverVehicle { get { return new GuiCommand('F') { Function = 6, Subfunction = 0, Label = "RecoverVehicle" }; } }
        public static GuiCommand SecurityI { get { return new GuiCommand('F') { Function = 7, Subfunction = 1, Label = "SecurityI" }; } }
        public static GuiCommand SecurityII { get { return new GuiCommand('F') { Function = 7, Subfunction = 2, Label = "SecurityII" }; } }
        public static GuiCommand ShiftOnFlyMaps { get { return new GuiCommand('F') { Function = 9, Subfunction = 0, Label = "ShiftOnFlyMaps" }; } }
        public static GuiCommand ShiftOnFlyCustomMaps { get { return new GuiCommand('F') { Function = 9, Subfunction = 76, Label = "ShiftOnFlyCustomMaps" }; } }
        public static GuiCommand ReadVehicleInformation { get { return new GuiCommand('F') { Function = 10, Subfunction = 0, Label = "ReadVehicleInformation" }; } }
        public static GuiCommand ReadDongleAndVehicleStatus { get { return new GuiCommand('F') { Function = 11, Subfunction = 1, Label = "ReadDongleAndVehicleStatus" }; } }
        public static GuiCommand ReadDongleInformationAndVersion { get { return new GuiCommand('F') { Function = 11, Subfunction = 2, Label = "ReadDongleInformationAndVersion" }; } }
        public static GuiCommand ReadDongleLastFunctionAndResult { get { return new GuiCommand('F') { Function = 11, Subfunction = 3, Label = "ReadDongleLastFunctionAndResult" }; } }
        public static GuiCommand PutDongleIntoSleepMode { get { return new GuiCommand('F') { Function = 11, Subfunction = 4, Label = "PutDongleIntoSleepMode" }; } }
        public static GuiCommand RebootDongle { get { return new GuiCommand('F') { Function = 11, Subfunction = 5, Label = "RebootDongle" }; } }
        public static GuiCommand ClearVehicleDTCs { get { return new GuiCommand('F') { Function = 12, Subfunction = 5, Label = "ClearVehicleDTCs" }; } }
        public static GuiCommand ReadVehicleDTCs { get { return new GuiCommand('F') { Function = 12, Subfunction = 7, Label = "ReadVehicleDTCs" }; } }
        public static GuiCommand ResetVehicleOptionSettings { get { return new GuiCommand('F') { Function = 13, Subfunction = 5, Label = "ResetVehicleOptionSettings" }; } }
        public static GuiCommand ReadVehicleOptionsAndSettings { get { return new GuiCommand('F') { Function = 13, Subfunction = 7, Label = "ReadVehicleOptionsAndSettings" }; } }
        public static GuiCommand WriteVehicleOptionsAndSettings { get { return new GuiCommand('F') { Function = 13, Subfunction = 9, Label = "WriteVehicleOptionsAndSettings" }; } }
        public static GuiCommand CustomMenuWizardMode { get { return new GuiCommand('F') { Function = 15, Subfunction = 0, Label = "CustomMenuWizardMode" }; } }
        public static GuiCommand ResetFileSlots { get { return new GuiCommand('F') { Function = 16, Subfunction = 5, Label = "ResetFileSlots" }; } }
        public static GuiCommand ReadFileSlots { get { return new GuiCommand('F') { Function = 16, Subfunction = 7, Label = "ReadFileSlots" }; } }
        public static GuiCommand WriteFileSlots { get { return new GuiCommand('F') { Function = 16, Subfunction = 9, Label = "WriteFileSlots" }; } }

        /// <summary>
        /// Builds an acknowledgement by putting the fixed value 0x55AA in Subfunction. The label is
        /// the function in hex, so Ack('F', 11) is labelled "AckB".
        /// </summary>
        public static GuiCommand Ack(char category, ushort func)
        {
            return new GuiCommand(category)
            {
                Function = func,
                Subfunction = 0x55AA,
                Label = string.Format("Ack{0:X}", func)
            };
        }
        /// <summary>
        /// Casts the enum value back to its character code and defers to the char overload.
        /// </summary>
        public static GuiCommand Ack(GuiMessageCategory category, ushort func) { return Ack((char)category, func); }

        /// <summary>
        /// Always category 'S'. The label joins both codes in hex, e.g. ErrorResponse(12, 7) gives
        /// "ErrC,7".
        /// </summary>
        public static GuiCommand ErrorResponse(ushort func, ushort subFunc)
        {
            return new GuiCommand('S')
            {
                Function = func,
                Subfunction = subFunc,
                Label = string.Format("Err{0:X},{1:X}", func, subFunc)
            };
        }

        /// <summary>
        /// Same shape as ErrorResponse, so for equal codes the packet bytes are identical and only
        /// the "Pmpt" label differs.
        /// </summary>
        public static GuiCommand PromptResponse(ushort func, ushort subFunc)
        {
            return new GuiCommand('S')
            {
                Function = func,
                Subfunction = subFunc,
                Label = string.Format("Pmpt{0:X},{1:X}", func, subFunc)
            };
        }


        /// <summary>
        /// These factories leave Label null, so logging falls back to the numeric form with the
        /// payload shown in hex.
        /// </summary>
        public static GuiCommand LiveTuningReadData(byte[] payload) { return CreateGuiCommand('F', 0x08, 0x07, payload); }
        public static GuiCommand LiveTuningWriteData(byte[] payload) { return CreateGuiCommand('F', 0x08, 0x09, payload); }
        /// <summary>
        /// The level is sent as the subfunction with no payload, e.g. level 2 logs as
        /// "F(0009,0002)".
        /// </summary>
        public static GuiCommand ShiftOnTheFlyMaps(ushort level) { return CreateGuiCommand('F', 0x09, level, null); }
        public static GuiCommand WriteSelectedVehicleOptionSettings(byte[] payload) { return CreateGuiCommand('F', 0x0D, 0x09, payload); }
        public static GuiCommand WriteSelectedFileSlots(byte[] payload) { return CreateGuiCommand('F', 0x10, 0x09, payload); }

        /// <summary>
        /// Uses the fixed subfunction 0x7000 under the caller's function, whereas XMLPageMessage
        /// takes its subfunction from the caller; both use category 'S'.
        /// </summary>
        public static GuiCommand XMLHeaderMessage(ushort funct, byte[] payload)
        {
            return CreateGuiCommand('S', funct, 0x7000, payload);
        }

        public static GuiCommand XMLPageMessage(ushort funct, ushort subfunct, byte[] payload)
        {
            return CreateGuiCommand('S', funct, subfunct, payload);
        }

        /// <summary>
        /// Shared by the payload-carrying factories. Payload is stored by reference, not copied, so
        /// later changes to the array appear in the written packet.
        /// </summary>
        private static GuiCommand CreateGuiCommand(char category, ushort function, ushort subfunction, byte[] payload)
        {
            return new GuiCommand(category)
            {
                Function = function,
                Subfunction = subfunction,
                Payload = payload
            };
        }

        /// <summary>
        /// The char is cast straight to the enum, so any character is accepted, including one with
        /// no named GuiMessageCategory member.
        /// </summary>
        public GuiCommand(char category) { Category = (GuiMessageCategory)category; }
        public GuiCommand(GuiMessageCategory category) { Category = category; }

        /// <summary>
        /// Returns Label when it has non-blank text. Otherwise it formats the category, then
        /// function and subfunction as four hex digits each, then any payload as dash-separated
        /// hex. For example, a three-byte payload gives "F(0008,0007:01-02-03)".
        /// </summary>
        protected override string VirtualToString()
        {
            if (!string.IsNullOrEmpty(Label) && !string.IsNullOrEmpty(Label.Trim()))
                return Label;

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}({1:X4},{2:X4}", (char)Category, Function, Subfunction);
            if (PayloadLength > 0 && Payload.Length > 0)
            {
                sb.Append(":");
                sb.Append(BitConverter.ToString(Payload, 0, Payload.Length));
            }
            return sb.ToString() + ")";
        }


        /// <summary>
        /// When parsing two byte strings, it becomes endian dependent; here we assume BigEndian
        /// </summary>
        /// <param name="fromPacket"></param>
        public GuiCommand(byte[] fromPacket)
        {
            // The first byte must be the GUI header byte. The category and the big-endian fields
            // are then read from their fixed header offsets.
            if (fromPacket[0] != (byte)ProtocolMagicBytes.GuiHeader)
                throw new GuiMessageFormatException("Packet does not begin with B5!");
            Category = (GuiMessageCategory)fromPacket[GuiHelper.PACKET_CATEGORY_OFFSET];
            Function = fromPacket.ReadBigEndianShort(GuiHelper.PACKET_TYPE1_OFFSET);
            Subfunction = fromPacket.ReadBigEndianShort(GuiHelper.PACKET_TYPE2_OFFSET);
            var payloadLength = fromPacket.ReadBigEndianShort(GuiHelper.PAYLOAD_LENGTH_OFFSET);

            // The length field must account for the whole array exactly: a field of 5 requires a
            // 17-byte packet. A truncated packet, or one with trailing bytes, is therefore
            // rejected.
            if ((payloadLength + GuiHelper.MIN_PACKET_SIZE) != fromPacket.Length)
                throw new GuiMessageFormatException("Payload length does not conform to size of packet!");

            // A zero-length payload leaves Payload null, matching what the factories produce for
            // commands without a payload.
            if (payloadLength > 0)
            {
                Payload = new byte[payloadLength];
                Buffer.BlockCopy(fromPacket, GuiHelper.PAYLOAD_BEGIN, Payload, 0, payloadLength);
            }
        }

        /// <summary>
        /// MessageIndex goes into header bytes 1–2; buffer must hold at least PacketSize bytes from
        /// index 0. Returns the number of bytes written.
        /// </summary>
        public override int WriteToBuffer(byte[] buffer, ushort MessageIndex)
        {
            int i = GuiHelper.WritePacketHeaderToBuffer(buffer, MessageIndex, Category, Function, Subfunction, PayloadLength);
            if (Payload != null)
            {
                Buffer.BlockCopy(Payload, 0, buffer, i, PayloadLength); i += PayloadLength;
            }
            // Fixed two-byte tail, the length counted by GuiHelper.PACKET_TAIL_LENGTH.
            buffer[i++] = 0xBE;
            buffer[i++] = 0x01;
            return i;
        }
    }
}
