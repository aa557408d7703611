namespace Devices.Communication.Selsania.Protocol
{
    /// <summary>
    /// Function codes of acknowledgements: Xml acknowledges the device information XML, the
    /// function of its request (ReadDongleInformationAndVersion).
    /// </summary>
    public enum GuiAcknowledgementResponds : ushort
    {
        Xml = 0x000B,
    }
}
