// Stand-in for the WPF platform provider of Caliburn.Micro's WPF part, which no registry serves:
// it makes the served Caliburn.Micro.Core's Execute.OnUIThread (and the property change
// notifications that go through it) run on the WPF dispatcher of the thread that made it.
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public class DispatcherPlatformProvider : DefaultPlatformProvider
    {
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        public override void OnUIThread(Action action)
        {
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        public override void BeginOnUIThread(Action action)
        {
            dispatcher.BeginInvoke(action);
        }

        public override Task OnUIThreadAsync(Func<Task> action)
        {
            return dispatcher.InvokeAsync(action).Task.Unwrap();
        }
    }
}
