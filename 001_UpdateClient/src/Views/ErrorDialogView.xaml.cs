using System.Windows.Controls;

namespace UpdateClient.Views
{
    /// <summary>
    /// Interaction logic for ErrorDialog.xaml
    /// </summary>
    public partial class ErrorDialogView : UserControl
    {
        public ErrorDialogView()
        {
            InitializeComponent();
        }
    }
}
