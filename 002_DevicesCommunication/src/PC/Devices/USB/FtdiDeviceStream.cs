using System;
using System.IO;
using System.Threading;
using Common.Interfaces;
using Devices.Communication.Devices;
using Devices.Communication.Interfaces.Devices;
using FTD2XX_NET;

namespace Devices.Communication.PC.Devices.USB
{
    /// <summary>
    /// One FTDI device as a stream, through its own FTDI handle. Open opens the device by serial
    /// number and starts a thread that raises the observer's DataAvailable while bytes wait;
    /// Read takes what has arrived without waiting, Length is how much that is. Close closes the
    /// handle, and Open may open it again. Failures go to Feedback.
    /// </summary>
    public class FtdiDeviceStream : Stream, IDeviceDetails, IDeviceConfigurator
    {
        public const uint DefaultBaudRate = 115200;
        private const int PollMilliseconds = 5;

        private readonly FtdiDeviceObserver Observer;
        private readonly FTDI Ftdi;
        private readonly ILog Log;
        private readonly object Sync = new object();
        private Thread Poller;
        private volatile bool Polling;

        public FTDI.FT_DEVICE_INFO_NODE FtdiNode { get; private set; }
        public IDeviceFeedbackReceiver Feedback { get; set; }

        public FtdiDeviceStream(FtdiDeviceObserver observer, FTDI ftdi, FTDI.FT_DEVICE_INFO_NODE node, ILog log)
        {
            Observer = observer;
            Ftdi = ftdi;
            FtdiNode = node;
            Log = log;
        }

        public static uint GetVID(uint id)
        {
            return id >> 16;
        }

        public static uint GetPID(uint id)
        {
            return id & 0xFFFF;
        }

        /// <summary>
        /// What tells one device from another across polls: VID, PID and serial number.
        /// </summary>
        public static string MakeIDString(FTDI.FT_DEVICE_INFO_NODE node)
        {
            return string.Format("{0:X4}:{1:X4}:{2}", GetVID(node.ID), GetPID(node.ID), node.SerialNumber);
        }

        public string SerialNumber { get { return FtdiNode.SerialNumber; } }
        public string PrettyName { get { return FtdiNode.Description; } }
        public string DeviceID { get { return MakeIDString(FtdiNode); } }

        public bool IsOpen
        {
            get { lock (Sync) return Ftdi.IsOpen; }
        }

        public bool Open()
        {
            lock (Sync)
            {
                if (Ftdi.IsOpen)
                {
                    return true;
                }
                var status = Ftdi.OpenBySerialNumber(FtdiNode.SerialNumber);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    Fail(FailTypes.OpenFailed);
                    return false;
                }
                Ftdi.SetBaudRate(DefaultBaudRate);
                Polling = true;
                Poller = new Thread(Poll) { IsBackground = true, Name = "Device " + FtdiNode.SerialNumber };
                Poller.Start();
                return true;
            }
        }

        public bool CanChangeBaudRate
        {
            get { return true; }
        }

        public bool SetBaudRate(uint baud)
        {
            lock (Sync)
            {
                return Ftdi.SetBaudRate(baud) == FTDI.FT_STATUS.FT_OK;
            }
        }

        private void Poll()
        {
            while (Polling)
            {
                uint waiting = 0;
                if (Ftdi.GetRxBytesAvailable(ref waiting) != FTDI.FT_STATUS.FT_OK)
                {
                    if (Polling)
                    {
                        Fail(FailTypes.ReadFailed);
                    }
                    return;
                }
                if (waiting > 0)
                {
                    Observer.RaiseDataAvailable();
                }
                Thread.Sleep(PollMilliseconds);
            }
        }

        private void Fail(FailTypes failType)
        {
            var feedback = Feedback;
            if (feedback != null)
            {
                feedback.LogFailure(this, this, failType);
            }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }

        public override long Length
        {
            get
            {
                uint waiting = 0;
                return Ftdi.IsOpen && Ftdi.GetRxBytesAvailable(ref waiting) == FTDI.FT_STATUS.FT_OK ? waiting : 0;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var waiting = (int)Math.Min(count, Length);
            if (waiting == 0)
            {
                return 0;
            }
            var bytes = offset == 0 ? buffer : new byte[waiting];
            uint read = 0;
            if (Ftdi.Read(bytes, (uint)waiting, ref read) != FTDI.FT_STATUS.FT_OK)
            {
                Fail(FailTypes.ReadFailed);
            }
            if (bytes != buffer)
            {
                Buffer.BlockCopy(bytes, 0, buffer, offset, (int)read);
            }
            return (int)read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var bytes = buffer;
            if (offset != 0)
            {
                bytes = new byte[count];
                Buffer.BlockCopy(buffer, offset, bytes, 0, count);
            }
            uint written = 0;
            if (Ftdi.Write(bytes, count, ref written) != FTDI.FT_STATUS.FT_OK || written != count)
            {
                Fail(FailTypes.WriteFailed);
                throw new IOException(string.Format("Could not write to device {0}", FtdiNode.SerialNumber));
            }
        }

        public override void Flush()
        {
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Stops the reading thread and closes the handle; the stream can be opened again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Thread poller;
            lock (Sync)
            {
                Polling = false;
                poller = Poller;
                Poller = null;
                Ftdi.Close();
            }
            if (poller != null && poller != Thread.CurrentThread)
            {
                poller.Join(1000);
            }
            Log.Diag("Device.Connections", "Device {0} closed", FtdiNode.SerialNumber);
            base.Dispose(disposing);
        }
    }
}
