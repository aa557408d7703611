namespace Devices.Common.Models
{
    /// <summary>How a platform device search runs.</summary>
    public enum DiscoverOptions
    {
    }

    /// <summary>How a platform device search ended.</summary>
    public enum DiscoverResult
    {
    }
}
