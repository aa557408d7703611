using System.Windows.Controls;

namespace UpdateClient.Views
{
    /// <summary>
    /// Interaction logic for SupportDialog.xaml
    /// </summary>
    public partial class SupportDialogView : UserControl
    {
        public SupportDialogView()
        {
            InitializeComponent();
        }
    }
}
