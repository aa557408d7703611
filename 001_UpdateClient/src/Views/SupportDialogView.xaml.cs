using System.Windows.Controls;

namespace UpdateClient.Views
{
    /// <summary>
    /// Interaction logic for SupportDialog.xaml
    /// </summary>
    public partial class SupportDialogView : UserControl
    {
        /// <summary>
        /// InitializeComponent is never called, so the XAML content is not loaded.
        /// </summary>
        public SupportDialogView()
        {
        }
    }
}
