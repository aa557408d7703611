/*
 * A WrapPanel that stores the width it is offered in each measure pass in the WidthConstraint
 * dependency property, so bindings can read the available width.
 */
using System.Windows;
using System.Windows.Controls;

namespace WindowsCommon.WpfControls
{
    public class DynamicProgressWrapPanel : WrapPanel
    {
        public static readonly DependencyProperty WidthConstraintProperty =
            DependencyProperty.Register("WidthConstraint", typeof(double), typeof(DynamicProgressWrapPanel), 
                                            new FrameworkPropertyMetadata(0.0));
        public double WidthConstraint
        {
            get { return (double)GetValue(WidthConstraintProperty); }
            set { SetCurrentValue(WidthConstraintProperty, value); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Set before the base measure runs. An unbounded parent, such as a horizontally
            // scrolling viewer, passes positive infinity here.
            SetCurrentValue(WidthConstraintProperty, constraint.Width);
            return base.MeasureOverride(constraint);
        }
    }
}
