using Devices.Communication.Interfaces.Protocol;

namespace Devices.Communication.Interfaces.Toolkit
{
    /// <summary>
    /// A device update in progress: the protocol it talks through, and whether the next
    /// disconnect is one it caused on purpose (a reset into the bootloader).
    /// </summary>
    public interface IProgrammer
    {
        IProtocol Protocol { get; }
        bool PlannedDisconnect { get; set; }
    }
}
