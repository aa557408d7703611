using System;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Toolkit.DeviceProgrammer;

namespace Devices.Communication.Interfaces.Toolkit
{
    /// <summary>
    /// A device update in progress: the protocol it talks through, and whether the next
    /// disconnect is one it caused on purpose (a reset into the bootloader). It runs its build
    /// steps one after another and reports the outcome through OnSuccess or OnFailure.
    /// </summary>
    public interface IProgrammer
    {
        IProtocol Protocol { get; }
        bool PlannedDisconnect { get; set; }

        /// <summary>
        /// The device's part number, its SKU and its tuner (FUIL) id, as the steps learn them.
        /// </summary>
        string Model { get; set; }
        string Sku { get; set; }
        ushort FuilID { get; set; }
        string Serial { get; }
        string FirmwareVersion { get; }
        bool IsOneShot { get; }
        bool IsBootloaderRecovery { get; }

        /// <summary>
        /// The step running now, or null before the first and after the last.
        /// </summary>
        BuildStep CurrentStep { get; }
        event Action<BuildStep> OnSuccess;
        event Action<string, Exception> OnFailure;

        /// <summary>
        /// Starts the steps; the callbacks get the step's progress, the overall progress and the
        /// total amount of data.
        /// </summary>
        void StartProgramming(Action<int> progress, Action<int> overall, Action<int> total);
        void Interrupt(string reason);

        /// <summary>
        /// The device is about to drop off for about this long on purpose.
        /// </summary>
        void AnticipateDisconnectForDuration(int milliseconds);
    }
}
