// Stand-in for WindowsBase's Dispatcher, whose Mono version does not work (Invoke throws
// NotImplementedException, Invoke(Action) is missing, a cross-thread Invoke hangs). This program
// has no UI thread: a delegate runs on the calling thread, one caller at a time.
using System;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private static readonly Dispatcher s_current = new Dispatcher();
        private readonly object m_lock = new object();

        public static Dispatcher CurrentDispatcher
        {
            get { return s_current; }
        }

        public void Invoke(Action action)
        {
            lock (m_lock)
            {
                action();
            }
        }

        public object Invoke(Delegate method, params object[] args)
        {
            lock (m_lock)
            {
                return method.DynamicInvoke(args);
            }
        }
    }
}
