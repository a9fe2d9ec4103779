using System;
using System.Threading;

namespace SMARTInk
{
    /// <summary>
    /// Runs work on the UI thread through its SynchronizationContext.
    /// </summary>
    public static class MainThreadInvoker
    {
        private static SynchronizationContext _uiContext;

        public static void Init(SynchronizationContext uiContext)
        {
            _uiContext = uiContext;
        }

        /// <summary>
        /// Runs the method on the UI thread and waits for it.
        /// </summary>
        public static void Invoke(Delegate method, params object[] args)
        {
            _uiContext.Send(state => method.DynamicInvoke(args), null);
        }

        /// <summary>
        /// Posts the method to the UI thread.
        /// </summary>
        public static void BeginInvoke(Delegate method, params object[] args)
        {
            _uiContext.Post(state => method.DynamicInvoke(args), null);
        }
    }
}
