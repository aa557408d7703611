namespace Devices.Common.Interfaces
{
    /// <summary>The platform's own way to find, pair and open devices.</summary>
    public interface IPlatformDeviceService
    {
    }
}
