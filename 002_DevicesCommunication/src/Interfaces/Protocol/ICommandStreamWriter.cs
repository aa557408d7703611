using System.IO;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Protocol.Command;

namespace Devices.Communication.Interfaces.Protocol
{
    /// <summary>
    /// Sends commands to one device's stream.
    /// </summary>
    public interface ICommandStreamWriter
    {
        void Attach(Stream stream, IMessageCollector streamReader, IDeviceConfigurator deviceConfigurator, IDeviceObserver deviceObserver);
        void Write(ProtocolCommand command);
    }
}
