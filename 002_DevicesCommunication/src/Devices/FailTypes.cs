namespace Devices.Communication.Devices
{
    /// <summary>
    /// What went wrong with a device's stream.
    /// </summary>
    public enum FailTypes
    {
        OpenFailed,
        ReadFailed,
        WriteFailed,
    }
}
