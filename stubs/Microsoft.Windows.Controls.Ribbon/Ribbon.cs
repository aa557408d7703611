// Stand-in for the WPF Ribbon library (Microsoft.Windows.Controls.Ribbon), which no registry
// serves: a plain ribbon made of WPF's own controls. The ribbon is a TabControl of RibbonTabs,
// each tab shows its groups side by side, and each group is a GroupBox titled by its command's
// LabelTitle that shows its controls.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Microsoft.Windows.Controls.Ribbon
{
    /// <summary>Marks the controls that a RibbonGroup holds.</summary>
    public interface IRibbonControl
    {
    }

    public class Ribbon : TabControl
    {
        public Ribbon()
        {
            Tabs = new ObservableCollection<RibbonTab>();
            ItemsSource = Tabs;
        }

        public ObservableCollection<RibbonTab> Tabs { get; private set; }
    }

    public class RibbonTab : TabItem
    {
        public RibbonTab()
        {
            Groups = new ObservableCollection<RibbonGroup>();
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            Content = new ItemsControl { ItemsSource = Groups, ItemsPanel = new ItemsPanelTemplate(panel) };
        }

        public string Label
        {
            get { return Header as string; }
            set { Header = value; }
        }

        public ObservableCollection<RibbonGroup> Groups { get; private set; }
    }

    public class RibbonGroup : GroupBox
    {
        private ICommand command;

        public RibbonGroup()
        {
            Controls = new ObservableCollection<IRibbonControl>();
            Content = new ItemsControl { ItemsSource = Controls };
        }

        /// <summary>A RibbonCommand's LabelTitle becomes the group's title.</summary>
        public ICommand Command
        {
            get { return command; }
            set
            {
                command = value;
                var ribbonCommand = value as RibbonCommand;
                Header = ribbonCommand != null ? ribbonCommand.LabelTitle : null;
            }
        }

        public ObservableCollection<IRibbonControl> Controls { get; private set; }
    }

    public class RibbonCommand : RoutedCommand
    {
        public string LabelTitle { get; set; }
    }
}
