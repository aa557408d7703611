namespace Devices.Communication.Devices
{
    public enum RunningStates
    {
        Stopped,
        Running,
    }
}
