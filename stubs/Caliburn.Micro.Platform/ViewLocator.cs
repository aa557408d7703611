// Stand-in for Caliburn.Micro's WPF view location (AssemblySource, ViewLocator), which no registry
// serves: the view of Namespace.ViewModels.XViewModel is Namespace.Views.XView, looked up in the
// assemblies of AssemblySource.Instance.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    public static class AssemblySource
    {
        public static readonly List<Assembly> Instance = new List<Assembly>();
    }

    public static class ViewLocator
    {
        /// <summary>
        /// Makes a new view for the model (a model that is itself a UIElement is its own view), or
        /// a TextBlock saying that none was found.
        /// </summary>
        public static Func<object, DependencyObject, object, UIElement> LocateForModel = (model, displayLocation, context) =>
        {
            var element = model as UIElement;
            if (element != null)
                return element;

            var viewName = model.GetType().FullName.Replace(".ViewModels.", ".Views.");
            if (viewName.EndsWith("ViewModel"))
                viewName = viewName.Substring(0, viewName.Length - "Model".Length);
            var viewType = AssemblySource.Instance.Select(assembly => assembly.GetType(viewName)).FirstOrDefault(type => type != null);
            if (viewType == null)
                return new TextBlock { Text = "Cannot find view for " + model.GetType().FullName + "." };
            return (UIElement)Activator.CreateInstance(viewType);
        };
    }
}
