/*
 * Prism aggregator event whose payload, ProgrammerInformation, groups three strings (device name,
 * serial and version), each null until set.
 */
namespace Vigilante.Core.Events.Update
{
    using Microsoft.Practices.Prism.Events;

    public class NotifyFirmwareUpdateCompleted : CompositePresentationEvent<ProgrammerInformation> { }

    public class ProgrammerInformation
    {
        public string DeviceName { get; set; }
        public string DeviceSerial { get; set; }
        public string DeviceVersion { get; set; }
    }
}
