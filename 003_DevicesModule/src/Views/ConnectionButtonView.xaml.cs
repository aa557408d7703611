/*
 * Code-behind for the connection button control; the constructor only loads its XAML-defined
 * content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace DevicesModule.Views
{
    public partial class ConnectionButtonView : UserControl
    {
        public ConnectionButtonView()
        {
            InitializeComponent();
        }
    }
}
