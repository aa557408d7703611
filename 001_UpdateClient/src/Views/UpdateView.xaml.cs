/*
 * Declares the update panel's control type with an empty constructor; no members or event handlers
 * are defined in this code-behind.
 */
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
        public UpdateView()
        {
        }
    }
}
