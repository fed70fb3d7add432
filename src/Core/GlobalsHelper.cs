using System;
using System.Threading;

namespace Captain_EPM_Addin.Core
{
    public static class GlobalsHelper
    {
        private static SynchronizationContext _uiContext;
        private static int _uiThreadId;

        /// <summary>
        /// Called by ThisAddIn at start-up, on Excel's UI thread.
        /// </summary>
        internal static void CaptureUIContext()
        {
            _uiContext = SynchronizationContext.Current;
            _uiThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Runs the action on Excel's UI thread and returns only when it has finished, passing its
        /// exception on to the caller. Runs it inline when already on that thread or when no UI
        /// context was captured.
        /// </summary>
        public static void RunOnUIThread(Action action)
        {
            if (_uiContext == null || Thread.CurrentThread.ManagedThreadId == _uiThreadId)
            {
                action();
                return;
            }
            Exception error = null;
            _uiContext.Send(_ => { try { action(); } catch (Exception ex) { error = ex; } }, null);
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
