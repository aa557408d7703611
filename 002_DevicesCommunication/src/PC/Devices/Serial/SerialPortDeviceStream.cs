using System;
using System.IO;
using System.IO.Ports;
using Common.Interfaces;
using Devices.Communication.Interfaces.Devices;

namespace Devices.Communication.PC.Devices.Serial
{
    /// <summary>
    /// A device on a serial port as a stream: reads, Length and Seek go to the buffer its
    /// observer fills from the port, writes go to the port. Open opens the port and starts the
    /// observer; Close stops both, and Open may open them again.
    /// </summary>
    public class SerialPortDeviceStream : Stream, IDeviceConfigurator
    {
        private readonly SerialPort Port;
        private readonly TypewriterMemoryStream Buffer;
        private readonly ISerialObserver Observer;
        private readonly ILog Log;

        public SerialPortDeviceStream(SerialPort port, TypewriterMemoryStream buffer, ISerialObserver observer, ILog log)
        {
            Port = port;
            Buffer = buffer;
            Observer = observer;
            Log = log;
        }

        public bool IsOpen
        {
            get { return Port.IsOpen; }
        }

        public bool Open()
        {
            try
            {
                Port.Open();
            }
            catch (Exception ex)
            {
                Log.Warn("Could not open {0} ({1})", Port.PortName, ex.Message);
                return false;
            }
            Observer.Open(Log);
            return true;
        }

        /// <summary>
        /// The devices on a serial port are Bluetooth ones (BluetoothDeviceManager): their line runs
        /// at the speed of the link, which the port does not set.
        /// </summary>
        public bool CanChangeBaudRate
        {
            get { return false; }
        }

        public bool SetBaudRate(uint baud)
        {
            return false;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return true; } }

        public override long Length
        {
            get { return Buffer.Length; }
        }

        public override long Position
        {
            get { return Buffer.Position; }
            set { Buffer.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Buffer.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return Buffer.Seek(offset, origin);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Port.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            Observer.Close();
            Port.Close();
            base.Dispose(disposing);
        }
    }
}
