// Stand-in for AvalonDock 1.x (docking panes and their contents), which no registry serves: a
// plain layout, not a docking manager. A pane lists its contents one under another, and each
// content shows its title above itself; the selected content of a pane is the active one.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace AvalonDock
{
    public abstract class Pane : Selector
    {
    }

    public class DockablePane : Pane
    {
    }

    public class DocumentPane : Pane
    {
    }

    public abstract class ManagedContent : HeaderedContentControl
    {
        public string Title
        {
            get { return Header as string; }
            set { Header = value; }
        }

        /// <summary>The pane that holds this content, or null.</summary>
        public Pane ContainerPane
        {
            get { return Parent as Pane; }
        }

        public bool IsActiveContent
        {
            get { return ContainerPane != null && ContainerPane.SelectedItem == this; }
        }

        /// <summary>Shows the content in its pane; InvalidOperationException when it has none.</summary>
        public virtual void Show()
        {
            if (ContainerPane == null)
                throw new InvalidOperationException("The content is in no pane.");
            Visibility = Visibility.Visible;
        }

        /// <summary>Makes the content the active one of its pane.</summary>
        public virtual void Activate()
        {
            Show();
            ContainerPane.SelectedItem = this;
            Focus();
        }
    }

    public class DockableContent : ManagedContent
    {
    }

    public class DocumentContent : ManagedContent
    {
    }
}
