// Stand-in for DNBSoft.WPF's WindowResizer, which no registry serves: lets a window without
// system chrome be moved by dragging one element and resized by dragging another.
using System;
using System.Windows;
using System.Windows.Input;

namespace DNBSoft.WPF
{
    public class WindowResizer
    {
        private readonly Window window;

        public WindowResizer(Window window)
        {
            this.window = window;
        }

        /// <summary>
        /// Dragging the element moves the window's bottom-right corner (the window's top-left stays
        /// where it is, so positions relative to it measure the drag).
        /// </summary>
        public void AddResizerRightDown(UIElement element)
        {
            Point start = default(Point);
            Size startSize = default(Size);
            element.MouseLeftButtonDown += (sender, e) =>
            {
                start = e.GetPosition(window);
                startSize = new Size(window.ActualWidth, window.ActualHeight);
                element.CaptureMouse();
                e.Handled = true;
            };
            element.MouseMove += (sender, e) =>
            {
                if (!element.IsMouseCaptured)
                    return;
                var now = e.GetPosition(window);
                window.Width = Math.Max(window.MinWidth, startSize.Width + now.X - start.X);
                window.Height = Math.Max(window.MinHeight, startSize.Height + now.Y - start.Y);
            };
            element.MouseLeftButtonUp += (sender, e) => element.ReleaseMouseCapture();
        }

        /// <summary>Dragging the element moves the window.</summary>
        public void AddWindowMove(UIElement element)
        {
            element.MouseLeftButtonDown += (sender, e) => window.DragMove();
        }
    }
}
