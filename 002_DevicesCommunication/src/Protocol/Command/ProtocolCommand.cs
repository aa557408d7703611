using System;
using System.IO;

namespace Devices.Communication.Protocol.Command
{
    /// <summary>
    /// A command to the device. A subclass lays out its packet in WriteToBuffer; the packet goes
    /// to the stream in one Write, so a CRC stream can stamp its last byte.
    /// </summary>
    public abstract class ProtocolCommand
    {
        /// <summary>
        /// How long a command step waits for its reply unless the command says otherwise.
        /// </summary>
        public const int DefaultTimeout = 3000;

        public abstract int PacketSize { get; }

        /// <summary>
        /// Milliseconds to wait for the reply; 0 means DefaultTimeout.
        /// </summary>
        public int ResponseTimeout { get; private set; }

        private Action AfterSend;

        public abstract int WriteToBuffer(byte[] buffer, ushort MessageIndex);

        public ProtocolCommand Timeout(int milliseconds)
        {
            ResponseTimeout = milliseconds;
            return this;
        }

        /// <summary>
        /// Runs afterSend once the command has been written to the device.
        /// </summary>
        public ProtocolCommand Then(Action afterSend)
        {
            AfterSend = afterSend;
            return this;
        }

        /// <summary>
        /// Writes the packet with the next message index, then advances the index.
        /// </summary>
        public void SendToStream(Stream s, ref ushort messageIndex)
        {
            var buffer = new byte[PacketSize];
            int length = WriteToBuffer(buffer, messageIndex);
            if (length > 0)
            {
                s.Write(buffer, 0, length);
            }
            messageIndex++;
            if (AfterSend != null)
            {
                AfterSend();
            }
        }

        protected virtual string VirtualToString()
        {
            return GetType().Name;
        }

        public override string ToString()
        {
            return VirtualToString();
        }
    }
}
