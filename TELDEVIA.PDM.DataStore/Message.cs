/*
 * Writes the integration's trace log to a text file through one static DelimitedListTraceListener.
 * Initialize creates TS_Listener, so it must run before any logging call whose trace level is
 * enabled; otherwise that call dereferences null. Each writer first checks its flag in
 * Settings.Instance.TraceLevel, then writes and flushes after every entry. The level-based writers
 * prefix the text through AddStackFrameInformation and pass skipFrames + 1, so the reported
 * location is the code that called the logger rather than the logger itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TELDEVIA.PDM.DataStore
{
    public class Message
    {
        public enum MessageLevel { Info = 1 }
        public static DelimitedListTraceListener TS_Listener;
        public static void Initialize(string LogFileNameWithoutFileSuffix = "")
        {
            // An empty or null name falls back to "LogTrace", which gives LogTrace.txt in
            // Settings.Instance.LogDir and "LogTrace" as the listener name.
            if (string.IsNullOrEmpty(LogFileNameWithoutFileSuffix))
            {
                LogFileNameWithoutFileSuffix = "LogTrace";
            }

            string logfileName = Path.Combine(Settings.Instance.LogDir, LogFileNameWithoutFileSuffix + ".txt");
            // Deleting the previous file first makes every session start with a new log instead of
            // appending to the old one.
            File.Delete(logfileName);
            TS_Listener = new DelimitedListTraceListener(logfileName, LogFileNameWithoutFileSuffix);
            TS_Listener.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.Timestamp | TraceOptions.ProcessId | TraceOptions.ThreadId;
            TS_Listener.WriteLine("Start Logging Aras NX Integration");
            TS_Listener.Flush();
        }

        public static void Log(Exception ex)
        {
            if (!Settings.Instance.TraceLevel.TraceError)
                return;
            // The label depends only on the exception type: MyException and its subclasses print
            // "ERROR", and anything else prints "UNEXPECTED ERROR", followed by the runtime type
            // name and then the stack trace.
            string state = ((ex is MyException) ? "ERROR" : "UNEXPECTED ERROR");
            string errText = ("---------" + "\n"
                + state + "! " + ex.Message + "\n"
                + "(EXCEPTION: " + ex.GetType() + ")" + "\n");
            TS_Listener.WriteLine(errText);
            TS_Listener.WriteLine(ex.StackTrace);
            TS_Listener.Flush();
        }

        public static void LogError(string message, int skipFrames = 1)
        {
            if (Settings.Instance.TraceLevel.TraceError)
            {
                // Worked frame count: code X calls LogError("m") with the default skipFrames 1.
                // AddStackFrameInformation then gets 2, where frame 0 is AddStackFrameInformation,
                // frame 1 is LogError and frame 2 is X, so X is reported.
                TS_Listener.WriteLine(Settings.Instance.TraceLevel.TraceError, AddStackFrameInformation(message, skipFrames+1));
                TS_Listener.Flush();
            }
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), the compiler removes calls to this method from builds
        /// without the DEBUG symbol, so TraceVerbose has no effect there.
        /// </summary>
        [Conditional("DEBUG")]
        public static void LogDebug(string message, int skipFrames = 1)
        {
            if (Settings.Instance.TraceLevel.TraceVerbose)
            {
                TS_Listener.WriteLine(Settings.Instance.TraceLevel.TraceVerbose, AddStackFrameInformation(message, skipFrames + 1));
                TS_Listener.Flush();
            }
        }

        public static void LogWarning(string message, int skipFrames = 1)
        {
            if (Settings.Instance.TraceLevel.TraceWarning)
            {
                TS_Listener.WriteLine(Settings.Instance.TraceLevel.TraceWarning, AddStackFrameInformation(message, skipFrames + 1));
                TS_Listener.Flush();
            }
        }

        public static void LogIfNotInStartupThread(string message, int skipFrames = 1, bool isTimeTraceString = false)
        {
            if (Settings.Instance.TraceLevel.TraceInfo || isTimeTraceString)
            {
                // Returns without writing when running on the thread whose ManagedThreadId equals
                // Settings.Instance.StartupThreadId, and this holds for time trace strings too.
                if (System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
                {
                    return;
                }
                // Time trace strings skip the TraceInfo check above and are written unchanged,
                // without the stack-frame prefix.
                if (!isTimeTraceString)
                {
                    TS_Listener.WriteLine(Settings.Instance.TraceLevel.TraceInfo, AddStackFrameInformation(message, skipFrames + 1));
                }
                else
                {
                    TS_Listener.WriteLine(message);
                }
                TS_Listener.Flush();
            }
        }

        public static void Log(string message, int skipFrames = 1, bool isTimeTraceString = false, bool onlyIfNotInStartupThread = false)
        {            
            if (Settings.Instance.TraceLevel.TraceInfo || isTimeTraceString)
            {

                // Same rules as LogIfNotInStartupThread, except that the startup-thread check is
                // applied only when the caller asks for it.
                if (onlyIfNotInStartupThread)
                {
                    if (System.Threading.Thread.CurrentThread.ManagedThreadId == Settings.Instance.StartupThreadId)
                    {
                        return;
                    }
                }

                if (!isTimeTraceString)
                {
                    TS_Listener.WriteLine(Settings.Instance.TraceLevel.TraceInfo, AddStackFrameInformation(message, skipFrames+1));
                }
                else
                {
                    TS_Listener.WriteLine(message);
                }
                TS_Listener.Flush();
            }
        }

        public static string AddStackFrameInformation(string message, int positionInStackFrame = 1)
        {
            // positionInStackFrame counts frames upward from this method. With file info
            // requested, the file name and line come from debug symbols; without symbols the file
            // part is empty and the line is 0.
            StackFrame st = new StackFrame(positionInStackFrame, true);

            // The line layout is "ARINX", the time with six fractional-second digits, "file:line"
            // right-aligned in 30 characters with the line padded to 4, the method name
            // left-aligned in 20, a tab and the message.
            return String.Format("ARINX {0:HH:mm:ss.ffffff} [{1,30}] {2,-20}\t{3}", DateTime.Now, String.Format("{0}:{1,-4}",Path.GetFileName(st.GetFileName()),st.GetFileLineNumber()), st.GetMethod().Name, message);
        }
    }
}
