namespace Devices.Common.Interfaces
{
    /// <summary>Texts for the message ids a device shows (DeviceWrapper takes one when exported).</summary>
    public interface IMessageLookup
    {
    }
}
