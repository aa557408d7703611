/*
 * Builds a view for a view model on the application's UI thread and returns it to the calling
 * thread. NewViewImpl locates the view through Caliburn.Micro, attaches it, and runs
 * InitializeComponent and Show where the view has them. It then binds the view's named elements by
 * convention. Along the way the view model sees, in order, ViewAttached, ViewInitialized,
 * OnBoundToView and ViewDatabound.
 */
using System;
using System.Windows;
using System.Reflection;
using Caliburn.Micro;

namespace Infrastructure
{
    public static class PrismBurn
    {
        public static FrameworkElement NewView<T>() where T : PrismBurnViewModel
        {
            System.Threading.AutoResetEvent evt = new System.Threading.AutoResetEvent(false);
            FrameworkElement result = null;
            // Dispatcher.Invoke returns only after the delegate has run, so result is set before
            // it is read.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // This overload resolves the view model from the IoC container.
                result = NewViewImpl(IoC.Get<T>(), true);
                evt.Set();
            }));
            evt.WaitOne();
            evt.Dispose();
            return result;
        }
        public static FrameworkElement NewView<T>(T inst) where T : PrismBurnViewModel
        {
            FrameworkElement result = null;
            System.Threading.AutoResetEvent evt = new System.Threading.AutoResetEvent(false);
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                result = NewViewImpl(inst, true);
                evt.Set();
            }));
            evt.WaitOne();
            evt.Dispose();
            return result;
        }
        /// <summary>
        /// With show false the view is built and bound but not shown.
        /// </summary>
        public static FrameworkElement NewView<T>(T inst, bool show) where T : PrismBurnViewModel
        {
            FrameworkElement result = null;
            System.Threading.AutoResetEvent evt = new System.Threading.AutoResetEvent(false);
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                result = NewViewImpl(inst, show);
                evt.Set();
            }));
            evt.WaitOne();
            evt.Dispose();
            return result;
        }

        private static FrameworkElement NewViewImpl<T>(T inst, bool show) where T : PrismBurnViewModel
        {
            var view = (FrameworkElement)ViewLocator.LocateForModel(inst, null, null);
            view.DataContext = inst;
            if (inst != null)
                inst.AttachView(view);

            // GetMethod finds only public methods, so a view without a public InitializeComponent
            // skips initialization, ViewInitialized and Show.
            if (view.GetType().GetMethod("InitializeComponent") != null)
            {
                dynamic v = view;
                v.InitializeComponent();
                inst.NotifyViewInitialized();
                if (show && view.GetType().GetMethod("Show") != null)
                {
                    dynamic v2 = view;
                    v2.Show();
                }
            }
            Bind(view, inst);
            inst.NotifyViewDatabound();
            return view;
        }

        /// <summary>
        /// Named elements are matched to the view model's methods and properties by name, and
        /// OnBoundToView runs last.
        /// </summary>
        public static void Bind<T>(FrameworkElement view, T inst) where T : PrismBurnViewModel
        {
            var namedElements = BindingScope.GetNamedElements(view);
            ViewModelBinder.BindActions(namedElements, inst.GetType());
            ViewModelBinder.BindProperties(namedElements, inst.GetType());
            inst.CallOnBoundToView(view);
        }
    }
}
