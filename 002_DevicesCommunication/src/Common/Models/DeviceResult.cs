namespace Devices.Common.Models
{
    /// <summary>The outcome of a device operation. Success is OK.</summary>
    public enum DeviceResult
    {
        OK,
        NotConnected,
        DeviceIsInBootloader,
        CommError,
        Fail_PacketToProcessTimeout,
        Success = OK,
    }
}
