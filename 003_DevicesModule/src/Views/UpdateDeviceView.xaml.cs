/*
 * Code-behind half of a partial WPF UserControl with a parameterless constructor.
 */
using System.Windows.Controls;

namespace DevicesModule.Views
{
    public partial class UpdateDeviceView : UserControl
    {
        public UpdateDeviceView()
        {
        }
    }
}
