namespace Devices.Communication.Selsania.Protocol
{
    /// <summary>
    /// The category byte of a GUI packet, an ASCII letter. The toolkit names the 'S' status
    /// category after what each acknowledgement is for, so those names share its value. The
    /// three *AckMessageType names are function codes that the toolkit casts to ushort.
    /// </summary>
    public enum GuiMessageCategory : byte
    {
        StatusMessage = (byte)'S',
        ErrorMessage = (byte)'E',
        PromptMessage = (byte)'P',
        MessageMessage = (byte)'M',

        S = StatusMessage,
        GUI = StatusMessage,
        XML = StatusMessage,
        Mode = StatusMessage,
        Complete = StatusMessage,
        PAS = StatusMessage,
        PANEL_REQUEST = StatusMessage,
        GA_Category = StatusMessage,
        SC_GuiToPcCategory = StatusMessage,
        Prompt = PromptMessage,

        SC_GuiToPcRebootDongleAckMessageType = 0x0B,
        SC_GuiToPcVehicleOptionsResetAckMessageType = 0x0D,
        SC_GuiToPcFileResetAckMessageType = 0x10,
    }
}
