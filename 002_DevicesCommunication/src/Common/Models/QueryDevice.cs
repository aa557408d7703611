namespace Devices.Common.Models
{
    /// <summary>Which of a device's details a query asks for.</summary>
    public enum QueryDeviceSelector
    {
    }

    /// <summary>The details a device query found.</summary>
    public class QueryDeviceResult
    {
    }
}
