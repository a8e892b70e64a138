/*
 * Scoped timing helper: the constructor pushes a context string onto the Settings object's
 * time-trace stack, and Log forwards text to it. Dispose pops that entry once, so use it in a
 * using block to keep each push paired with a pop.
 */
using System;

namespace TELDEVIA.PDM.DataStore
{
    public class TimeTrace : IDisposable
    {
        private bool _IsDisposed = false;
        private Settings _SettingsObj = null;
        /// <summary>
        /// Passed unchanged to PopTimeTraceStack at dispose.
        /// </summary>
        private bool _ObserveMinDurationAtDispose = true;
        public TimeTrace(string ContextString, Settings SettingsObj, bool ObserveMinDurationAtDispose = true)
        {
            _SettingsObj = SettingsObj;
            _SettingsObj.PushTimeTraceStack(ContextString);
            _ObserveMinDurationAtDispose = ObserveMinDurationAtDispose;
        }

        public void Log(string LogString)
        {
            _SettingsObj.TimeTrace(LogString);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes repeated Dispose calls do nothing, and the stack is popped only when
        /// Disposing is true.
        /// </summary>
        protected virtual void Dispose(bool Disposing)
        {
            if (!_IsDisposed)
            {
                if (Disposing)
                {
                    _SettingsObj.PopTimeTraceStack(_ObserveMinDurationAtDispose);
                }
                _IsDisposed = true;
            }
        }
    }
}
