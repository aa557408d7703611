using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Devices.Communication.Interfaces;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.PC.Devices.Serial;
using Devices.Communication.Protocol;
using Devices.Communication.Selsania.Protocol.Command;

namespace Tests.Communication
{
    /// <summary>
    /// A device in memory for the protocol tests. The host reads a TypewriterMemoryStream that
    /// Send fills (raising DataAvailable, as a device observer does); what the host writes is
    /// kept in Written and handed to Respond, whose answer is sent back.
    /// </summary>
    public class FakeDevice : IDeviceObserver, IDeviceConfigurator, IDeviceDetails
    {
        public readonly TypewriterMemoryStream ToHost = new TypewriterMemoryStream();
        public readonly List<byte[]> Written = new List<byte[]>();
        public Func<byte[], byte[]> Respond;
        public readonly Stream Data;

        public FakeDevice()
        {
            var data = (LambdaStream)LambdaStream.CreatePassthrough(ToHost,
                LambdaStream.Passthrough.READ | LambdaStream.Passthrough.SEEK | LambdaStream.Passthrough.GET_LENGTH | LambdaStream.Passthrough.GET_POSITION);
            data.WriteOverride = (buffer, offset, count) =>
            {
                var packet = new byte[count];
                Buffer.BlockCopy(buffer, offset, packet, 0, count);
                lock (Written) Written.Add(packet);
                var reply = Respond == null ? null : Respond(packet);
                if (reply != null) Send(reply);
            };
            Data = data;
        }

        public void Send(params byte[] bytes)
        {
            ToHost.Write(bytes, 0, bytes.Length);
            var handler = DataAvailable;
            if (handler != null) handler();
        }

        /// <summary>
        /// The program's protocol over this device, with collector and writer from the container.
        /// </summary>
        public DeviceProtocol Connect()
        {
            var protocol = new DeviceProtocol(TestContainer.DI.New<IMessageCollector>(), TestContainer.DI.New<ICommandStreamWriter>(), NullLog.Default);
            protocol.Attach(Data, this, this);
            return protocol;
        }

        /// <summary>
        /// A GUI packet as the device frames it: header, payload, BE and the CRC8 tail.
        /// </summary>
        public static byte[] Gui(char category, ushort function, ushort subfunction, params byte[] payload)
        {
            var command = new GuiCommand(category) { Function = function, Subfunction = subfunction, Payload = payload.Length > 0 ? payload : null };
            var packet = new byte[command.PacketSize];
            command.WriteToBuffer(packet, 7);
            packet[packet.Length - 1] = CRCStream.CRC8(packet, 0, packet.Length - 1);
            return packet;
        }

        public static byte[] Join(params byte[][] parts)
        {
            var all = new List<byte>();
            foreach (var part in parts) all.AddRange(part);
            return all.ToArray();
        }

        public IDeviceDetails Details { get { return this; } }
        public event DataAvailableDelegate DataAvailable;
        public event DataAvailableDelegate NoActivity;
        public bool IsOpen { get; private set; }
        public bool Open() { return IsOpen = true; }
        public void Close() { IsOpen = false; }
        public bool CanChangeBaudRate { get { return false; } }
        public bool SetBaudRate(uint baud) { return false; }
        public string SerialNumber { get { return "FAKE0001"; } }
        public string PrettyName { get { return "Fake device"; } }
        public string DeviceID { get { return "0403:6001:FAKE0001"; } }
    }
}
