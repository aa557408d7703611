using System.Windows;

namespace Infrastructure.Views {
    /// <summary>
    /// Interaction logic for RecentFilesView.xaml
    /// </summary>
    public partial class RecentFilesView : Window {
        #region Constructors

        /// <summary>
        ///  initializes a new instance of the RecentFileView class. 
        /// </summary>
        public RecentFilesView() {
            // Loads the markup defined in RecentFilesView.xaml.
            InitializeComponent();
        }

        #endregion
    }
}
