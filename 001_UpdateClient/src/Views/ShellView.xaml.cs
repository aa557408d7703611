/*
 * Code-behind for the main window: it wires dragging and resizing onto the title bar and grip,
 * handles the minimise, maximise, restore and close buttons, and announces shutdown on the event
 * aggregator when the window closes.
 */
using System.ComponentModel;
using System.Windows;

using DNBSoft.WPF;
using Microsoft.Practices.Prism.Events;
using Vigilante.Core.Events;
using Infrastructure.Resources;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace UpdateClient.Views
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : Window
    {
        private readonly IEventAggregator Eventor;
        private readonly IResourceProvider ResourceProvider;

        public ShellView()
        {
            InitializeComponent();

            // Resolved through the Caliburn.Micro service locator, so the container must be
            // configured before this window is constructed.
            this.Eventor = Caliburn.Micro.IoC.Get<IEventAggregator>();
            this.ResourceProvider = Caliburn.Micro.IoC.Get<IResourceProvider>();

            //Setup resizer
            var resizer = new WindowResizer(this);
            // Dragging the grip resizes from the bottom-right corner; dragging the title bar moves
            // the window.
            resizer.AddResizerRightDown(this.WindowResizeGrip);
            resizer.AddWindowMove(this.Titlebar);
        }

        //Close application
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //Shutdown Application after close
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The CancelEventArgs itself is published, so a subscriber can set Cancel to keep the
            // window open.
            this.Eventor.GetEvent<AppShutdown>().Publish(e);
        }

        //Restore app to normal state
        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            // The restore and maximize buttons are toggled together so exactly one of them is
            // visible for the current state.
            this.WindowState = WindowState.Normal;
            RestoreButton.Visibility = Visibility.Collapsed;
            MaximizeButton.Visibility = Visibility.Visible;
        }

        //Maximize app
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Maximized;
            RestoreButton.Visibility = Visibility.Visible;
            MaximizeButton.Visibility = Visibility.Collapsed;
        }

        //Minimize app
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Minimising leaves the buttons alone, so they still reflect the state the window
            // returns to.
            this.WindowState = WindowState.Minimized;
        }

        private void UpdateBackground(object sender, SizeChangedEventArgs e)
        {
        }
    }
}
