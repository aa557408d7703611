using Devices.Communication.Interfaces;
using Devices.Communication.Interfaces.Devices;
using Devices.Communication.PC.Devices.Serial;
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.Remoting.Messaging;
using System.IO.Ports;
using Common;
using Common.Interfaces;

namespace Devices.Communication.Devices
{
  internal class SerialPortDeviceObserver : ISerialObserver
  {
    /// <summary>
    /// Idle interval in milliseconds between NoActivity signals, and the delay after data before
    /// the first one.
    /// </summary>
    private const int MAX_WAIT_BETWEEN_POLLS = 50;
    public IDeviceDetails Details { get { return _Details ?? (_Details = new SerialPortDeviceDetails()); } }
    private IDeviceDetails _Details;

    public event DataAvailableDelegate DataAvailable;
    public event DataAvailableDelegate NoActivity;

    private IDisposable NoDataCounter;
    private IDisposable DataReceivedObserver;

    private IObservable<SerialDataReceivedEventArgs> DataReceivedObservable;

    private SerialPort Port;
    private TypewriterMemoryStream BufferStream;
    private byte[] LastBuffer = null;

    public SerialPortDeviceObserver(SerialPort serialPort, TypewriterMemoryStream bufferStream, ILog logger)
    {
      Port = serialPort;
      BufferStream = bufferStream;

      DataReceivedObservable = Observable.FromEvent<
                  SerialDataReceivedEventHandler, SerialDataReceivedEventArgs>(
                  handler => (o, a) => handler(a),
                  h => serialPort.DataReceived += h,
                  h => serialPort.DataReceived -= h,
                  CurrentThreadScheduler.Instance);
    }

    public void Open(ILog logger)
    {
      // Handlers run only between Open and Close; Close stops data handling and the NoActivity
      // timer.
      this.DataReceivedObserver = DataReceivedObservable.ObserveOn(CurrentThreadScheduler.Instance).Subscribe(
          args =>
          {
            // data has arrived; cancel the pending no-activity notification
            lock (locker)
            {
              if (this.NoDataCounter != null)
              {
                this.NoDataCounter.Dispose();
                this.NoDataCounter = null;
              }
            }

            // Reuse the buffer unless it is too small for the bytes now waiting, so it only ever
            // grows to the largest burst seen.
            int waiting = Port.BytesToRead;
            if (LastBuffer == null || LastBuffer.Length < waiting)
              LastBuffer = new byte[waiting];

            // Read can return fewer bytes than requested, so only size bytes are copied on to the
            // stream.
            int size = this.Port.Read(LastBuffer, 0, waiting);

            BufferStream.Write(LastBuffer, 0, size);

            RaiseDataAvailable();
          });
    }

    public void Close()
    {
      if (this.DataReceivedObserver != null)
      {
        this.DataReceivedObserver.Dispose();
        this.DataReceivedObserver = null;
      }
      lock (locker)
      {
        if (this.NoDataCounter != null)
        {
          this.NoDataCounter.Dispose();
          this.NoDataCounter = null;
        }
      }
    }

    protected void RaiseDataAvailable()
    {
      DataAvailableDelegate del = null;

      // The lock keeps the listener call and the timer rearm together, so the two raise methods
      // never interleave.
      lock (locker)
      {
        del = this.DataAvailable;
        if (del != null)
          del.Invoke();
        
        // Rearm a one-shot timer so NoActivity fires if no further data arrives within
        // MAX_WAIT_BETWEEN_POLLS ms; the DataReceived handler disposes it when bytes come in.
        // One that RaiseNoActivity set again while these bytes came in is disposed here.
        if (this.NoDataCounter != null)
          this.NoDataCounter.Dispose();
        this.NoDataCounter = Scheduler.Schedule(DefaultScheduler.Instance, TimeSpan.FromMilliseconds(MAX_WAIT_BETWEEN_POLLS), this.RaiseNoActivity);
      }
    }

    protected void RaiseNoActivity()
    {
      lock (locker)
      {
        DataAvailableDelegate del = this.NoActivity;
        if (del != null)
          del.Invoke();

        // Rescheduling from inside the callback makes NoActivity repeat every 50 ms until data
        // arrives or Close, rather than firing once. The handle it replaces (one that
        // RaiseDataAvailable set while this call waited for the lock) is disposed.
        if (this.NoDataCounter != null)
          this.NoDataCounter.Dispose();
        if (this.DataReceivedObserver != null)
          this.NoDataCounter = Scheduler.Schedule(DefaultScheduler.Instance, TimeSpan.FromMilliseconds(MAX_WAIT_BETWEEN_POLLS), this.RaiseNoActivity);
      }
    }

    private readonly object locker = new object();
  }
}
