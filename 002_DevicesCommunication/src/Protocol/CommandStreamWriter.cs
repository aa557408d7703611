using System.IO;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Protocol.Command;

namespace Devices.Communication.Protocol
{
    /// <summary>
    /// Holds what a writer needs of one device: its stream, configurator, the collector to report
    /// failures to, and the running message index.
    /// </summary>
    public abstract class CommandStreamWriter : ICommandStreamWriter
    {
        protected Stream PlainStream { get; private set; }
        protected IMessageCollector Reader { get; private set; }
        protected IDeviceConfigurator DeviceConfigurator { get; private set; }
        protected ushort MessageIndex { get; set; }

        public virtual void Attach(Stream stream, IMessageCollector streamReader, IDeviceConfigurator deviceConfigurator, IDeviceObserver deviceObserver)
        {
            PlainStream = stream;
            Reader = streamReader;
            DeviceConfigurator = deviceConfigurator;
        }

        public abstract void Write(ProtocolCommand command);
    }
}
