namespace Devices.Common.Models
{
    /// <summary>The user's answer to a device prompt; Invalid while there is none.</summary>
    public enum GuiUserResponse
    {
        Unknown,
        No,
        Yes,
        Invalid,
    }
}
