/*
 * Code-behind for the identify-device button control; the constructor only loads its XAML-defined
 * content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DevicesModule.Views
{
    public partial class IdentifyDeviceButtonView : UserControl
    {
        public IdentifyDeviceButtonView()
        {
            InitializeComponent();
        }
    }
}
