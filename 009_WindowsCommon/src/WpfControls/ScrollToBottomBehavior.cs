/*
 * Attached to a ScrollViewer, it scrolls to the bottom after every ScrollChanged event, so new
 * content stays in view and scrolling upward is undone. Detaching removes the handler.
 */
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace WindowsCommon.WpfControls
{
    public class ScrollToBottomBehavior : Behavior<ScrollViewer>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.ScrollChanged += OnScrollChanged;
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            AssociatedObject.ScrollToBottom();
        }

        protected override void OnDetaching()
        {
            AssociatedObject.ScrollChanged -= OnScrollChanged;
            base.OnDetaching();
        }
    }
}
