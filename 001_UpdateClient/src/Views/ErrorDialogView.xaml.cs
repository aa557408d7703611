using System.Windows.Controls;

namespace UpdateClient.Views
{
    /// <summary>
    /// Interaction logic for ErrorDialog.xaml
    /// </summary>
    public partial class ErrorDialogView : UserControl
    {
        /// <summary>
        /// InitializeComponent is never called, so the XAML content is not loaded.
        /// </summary>
        public ErrorDialogView()
        {
        }
    }
}
