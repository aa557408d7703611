/*
 * Code-behind for the device information panel; the constructor only loads the control's XAML
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using Microsoft.Practices.Prism.Regions;

namespace UpdateClient.Views
{
    /// <summary>
    /// Interaction logic for DeviceInfo.xaml
    /// </summary>
    public partial class DeviceInfoView : UserControl
    {
        public DeviceInfoView()
        {
            this.InitializeComponent();
        }
    }
}
