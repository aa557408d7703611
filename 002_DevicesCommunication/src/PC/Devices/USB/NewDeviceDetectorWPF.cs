using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Common.Interfaces;
using Devices.Communication.Interfaces.Devices;

namespace Devices.Communication.PC.Devices.USB
{
    /// <summary>
    /// Asks its device manager for a scan as soon as Windows reports a device change
    /// (WM_DEVICECHANGE), through a hidden window on the WPF application's thread. Without a
    /// WPF application the manager finds devices by polling alone.
    /// </summary>
    public class NewDeviceDetectorWPF : IDisposable
    {
        private const int WM_DEVICECHANGE = 0x0219;

        private readonly IDeviceManager Owner;
        private IDisposable Window;
        private Dispatcher WindowDispatcher;

        public NewDeviceDetectorWPF(IDeviceManager owner, ILog log)
        {
            Owner = owner;
            try
            {
                Listen();
            }
            catch (Exception ex)
            {
                log.Diag("Device.Connections", "No device change notices, polling only ({0})", ex.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Listen()
        {
            var application = Application.Current;
            if (application == null)
            {
                return;
            }
            WindowDispatcher = application.Dispatcher;
            WindowDispatcher.Invoke(new Action(() =>
            {
                var window = new HwndSource(new HwndSourceParameters("NewDeviceDetector") { WindowStyle = 0 });
                window.AddHook(WndProc);
                Window = window;
            }));
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                Owner.ScheduleDeviceScan();
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            var window = Window;
            Window = null;
            if (window != null)
            {
                Close(window);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Close(IDisposable window)
        {
            WindowDispatcher.Invoke(new Action(window.Dispose));
        }
    }
}
