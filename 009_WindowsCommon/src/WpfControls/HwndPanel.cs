/*
 * Hosts a native window inside WPF layout. When HwndHost asks for its window, BuildWindowCore
 * creates a visible child window of the system "static" class under the supplied parent. It sizes
 * the window to the control's current ActualWidth and ActualHeight and exposes the handle through
 * Hwnd. When WPF tears the host down, DestroyWindowCore destroys the same handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WindowsCommon.WpfControls
{
    public class HwndPanel : HwndHost
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern Boolean DestroyWindow(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateWindowEx(Int32 dwExStyle,
                                                        String lpszClassName,
                                                        String lpszWindowName,
                                                        UInt32 style,
                                                        Int32 x, Int32 y,
                                                        Int32 width, Int32 height,
                                                        IntPtr hwndParent,
                                                        IntPtr hMenu,
                                                        IntPtr hInst,
                                                        [MarshalAs(UnmanagedType.AsAny)] Object pvParam);

        /// <summary>
        /// Holds the handle created in BuildWindowCore; it is zero until the host builds its
        /// window.
        /// </summary>
        public IntPtr Hwnd { get; set; }

        protected override HandleRef BuildWindowCore(HandleRef parent)
        {
            // The size is read at creation time, when ActualWidth and ActualHeight may still be 0
            // before layout. The child style needs a parent, so parent.Handle is passed, with no
            // menu or instance handle.
            Hwnd = CreateWindowEx(0, "static", "", (UInt32)WindowStyles.WS_CHILD | (UInt32)WindowStyles.WS_VISIBLE, 0, 0, (int)ActualWidth, (int)ActualHeight,
                                   parent.Handle, IntPtr.Zero, IntPtr.Zero, 0);
            return new HandleRef(this, Hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            // HwndHost passes the handle that BuildWindowCore returned.
            DestroyWindow(hwnd.Handle);
        }

        [FlagsAttribute]
        private enum WindowStyles : uint
        {
            /// <summary>
            /// Win32 style bits, OR-ed together when the window is created.
            /// </summary>
            WS_CHILD = 0x40000000,
            WS_VISIBLE = 0x10000000
        }
    }
}
