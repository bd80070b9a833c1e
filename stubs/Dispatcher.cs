// Stand-in for WindowsBase's System.Windows.Threading.Dispatcher: Mono's Dispatcher.Invoke does not
// run a delegate sent from another thread. This one hands it to the SynchronizationContext that the
// dispatcher's thread had when the dispatcher was made (the Windows Forms one) and waits for it.
using System;
using System.Threading;

namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        Normal
    }

    public sealed class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher currentDispatcher;

        private readonly Thread thread;
        private readonly SynchronizationContext context;

        private Dispatcher()
        {
            thread = Thread.CurrentThread;
            context = SynchronizationContext.Current;
        }

        public static Dispatcher CurrentDispatcher
        {
            get { return currentDispatcher ?? (currentDispatcher = new Dispatcher()); }
        }

        public object Invoke(DispatcherPriority priority, Delegate method)
        {
            if (Thread.CurrentThread == thread || context == null)
            {
                return method.DynamicInvoke();
            }
            object result = null;
            context.Send(_ => result = method.DynamicInvoke(), null);
            return result;
        }
    }
}
