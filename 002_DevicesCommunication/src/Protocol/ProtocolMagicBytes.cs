namespace Devices.Communication.Protocol
{
    /// <summary>
    /// First bytes that tell the device's replies apart.
    /// </summary>
    public enum ProtocolMagicBytes : byte
    {
        ACK = 0x78,
        SerialFailStateHeader = 0x86,
        GuiHeader = 0xB5,
    }
}
