namespace Devices.Common.Models
{
    /// <summary>
    /// The user's answer to a device prompt or error, by the device's own code (the subfunction
    /// of the answer): No 1, Yes 2, as the prompt type Yes2_No1 names them. Invalid marks an
    /// answer not given.
    /// </summary>
    public enum GuiUserResponse
    {
        Unknown = 0,
        No = 1,
        Yes = 2,
        Invalid = 0xFFFF,
    }
}
