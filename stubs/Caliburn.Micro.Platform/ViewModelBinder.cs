// Stand-in for Caliburn.Micro's WPF binding conventions (BindingScope, ViewModelBinder), which no
// registry serves. A named element binds to the view model member of the same name: a Button
// named X calls method X, enabled by property CanX when there is one; a TextBox or TextBlock
// named X shows property X; a ContentControl named X shows the view of the model in property X,
// unless its content is already an element (a UserControl's own tree), which is left alone; any
// other element named X is visible while the bool property X is true.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public static class BindingScope
    {
        /// <summary>
        /// The named elements of a view, found through its logical tree; a nested UserControl is
        /// another view, so its own elements are left to it.
        /// </summary>
        public static Func<DependencyObject, IEnumerable<FrameworkElement>> GetNamedElements = root =>
        {
            var named = new List<FrameworkElement>();
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var element = current as FrameworkElement;
                if (element != null && !string.IsNullOrEmpty(element.Name))
                    named.Add(element);
                if (current != root && current is UserControl)
                    continue;
                foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
                    queue.Enqueue(child);
            }
            return named;
        };
    }

    public static class ViewModelBinder
    {
        /// <summary>Binds buttons to methods; returns the elements left unbound.</summary>
        public static Func<IEnumerable<FrameworkElement>, Type, IEnumerable<FrameworkElement>> BindActions = (elements, viewModelType) =>
        {
            var unbound = new List<FrameworkElement>();
            foreach (var element in elements)
            {
                var button = element as ButtonBase;
                var method = button == null ? null : viewModelType.GetMethod(element.Name, Type.EmptyTypes);
                if (method == null)
                {
                    unbound.Add(element);
                    continue;
                }
                button.Click += (sender, e) => method.Invoke(button.DataContext, null);
                if (viewModelType.GetProperty("Can" + element.Name) != null)
                    button.SetBinding(UIElement.IsEnabledProperty, new Binding("Can" + element.Name));
            }
            return unbound;
        };

        /// <summary>Binds elements to properties; returns the elements left unbound.</summary>
        public static Func<IEnumerable<FrameworkElement>, Type, IEnumerable<FrameworkElement>> BindProperties = (elements, viewModelType) =>
        {
            var unbound = new List<FrameworkElement>();
            foreach (var element in elements)
            {
                var property = viewModelType.GetProperty(element.Name);
                if (property == null)
                    unbound.Add(element);
                else if (element is TextBox)
                    element.SetBinding(TextBox.TextProperty, new Binding(element.Name)
                    {
                        Mode = property.GetSetMethod() != null ? BindingMode.TwoWay : BindingMode.OneWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                else if (element is TextBlock)
                    element.SetBinding(TextBlock.TextProperty, new Binding(element.Name) { Mode = BindingMode.OneWay });
                else if (element is ContentControl && ((ContentControl)element).Content is DependencyObject)
                    unbound.Add(element);
                else if (element is ContentControl)
                    element.SetBinding(ContentControl.ContentProperty, new Binding(element.Name) { Mode = BindingMode.OneWay, Converter = new ViewOfModel() });
                else if (property.PropertyType == typeof(bool))
                    element.SetBinding(UIElement.VisibilityProperty, new Binding(element.Name) { Mode = BindingMode.OneWay, Converter = new BooleanToVisibilityConverter() });
                else
                    unbound.Add(element);
            }
            return unbound;
        };

        /// <summary>
        /// Makes the view model the view's DataContext, attaches the view to it, loads the view's
        /// XAML (views that leave InitializeComponent to their locator) and binds its named elements.
        /// </summary>
        public static void Bind(object viewModel, DependencyObject view, object context)
        {
            var element = view as FrameworkElement;
            if (element != null)
                element.DataContext = viewModel;
            var viewAware = viewModel as IViewAware;
            if (viewAware != null)
                viewAware.AttachView(view, context);
            var initialize = view.GetType().GetMethod("InitializeComponent", Type.EmptyTypes);
            if (initialize != null)
                initialize.Invoke(view, null);
            var namedElements = BindingScope.GetNamedElements(view);
            BindActions(namedElements, viewModel.GetType());
            BindProperties(namedElements, viewModel.GetType());
        }

        /// <summary>Shows a model through its located and bound view.</summary>
        private class ViewOfModel : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || value is UIElement)
                    return value;
                var view = ViewLocator.LocateForModel(value, null, null);
                Bind(value, view, null);
                return view;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
