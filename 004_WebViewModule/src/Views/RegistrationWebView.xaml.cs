/*
 * Code-behind for the registration user control, with an empty constructor.
 */
using System.Windows.Controls;

namespace WebViewModule.Views
{
    public partial class RegistrationWebView : UserControl
    {
        public RegistrationWebView()
        {

        }
    }
}
