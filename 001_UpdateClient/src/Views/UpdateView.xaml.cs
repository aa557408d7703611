using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using Microsoft.Practices.Prism.Events;
using Vigilante.Core.Events;
using Vigilante.Core.Events.Update;
using Kjs.AppLife.Update.Controller;

namespace UpdateClient.Views
{
    /// <summary>
    /// Interaction logic for UpdateView.xaml
    /// </summary>
    public partial class UpdateView : UserControl
    {
        /// <summary>
        /// Loads the XAML: the named grids and the storyboard resources that UpdateViewModel runs.
        /// </summary>
        public UpdateView()
        {
            InitializeComponent();
        }
    }
}
