/*
 * Sends log lines to an Android TextView through RunOnUiThread, and scrolls an optional ScrollView
 * to the bottom after each line. Output appears only after one of the Redirect overloads has set a
 * UI activity; until then every message is dropped. WriteLine and WriteLineThr prefix the message
 * with the caller's file, line and member name, and WriteLineThr also adds the thread id. A
 * leading '>' or '<' in the message turns into an arrow marking method entry or exit.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Android.App;
using Android.Views;
using Android.Widget;
using Activity = Android.App.Activity;

namespace Norritec.Shared.Utilities
{
    public class TraceLog
    {
        /// <summary>
        /// The activity is taken from the view's Context. If T is not a View, or the context is not
        /// an Activity, UiActivity becomes null and logging stays off. Scroller is not reset here.
        /// </summary>
        public static void Redirect<T>(ref T outControl)
        {
            OutControl = outControl;
            ControlType = typeof(T);
            UiActivity = (outControl as View)?.Context as Activity;
        }

        public static void Write(Object value)
        {
            WriteLog(value.ToString());
        }

        public static void Write(String message)
        {
            WriteLog(message);
        }

        public static void WriteLine()
        {
            WriteLog(String.Empty);        
        }

        public static void WriteLine(string message, 
                                     [CallerMemberName] string callerName = "",
                                     [CallerLineNumber] int lineNumber = -1,
                                     [CallerFilePath] string filePath = "")
        {
            string file = filePath.Substring(filePath.LastIndexOf(FileSeparator) + 1) + "(" + lineNumber.ToString() + "):";
            file = file.PadRight(32);

            // An empty message prints only the member name. A message like ">init" prints "
            // ->Start(): init", "<done" prints "<- Start(): done", and any other message prints
            // with " - ".
            if (message.Length == 0)
                WriteLog(string.Format("{0} - {1}().", file, callerName));
            else if(message[0] == '>')
                WriteLog(string.Format("{0} ->{1}(): {2}", file, callerName, message.Substring(1)));
            else if(message[0] == '<')
                WriteLog(string.Format("{0}<- {1}(): {2}", file, callerName, message.Substring(1)));
            else
                WriteLog(string.Format("{0} - {1}(): {2}", file, callerName, message));
        }

        /// <summary>
        /// Writes "\r\n", and WriteLog appends another "\r\n", so this call produces two line
        /// breaks.
        /// </summary>
        public static void WriteLineThr()
        {
            WriteLog("\r\n");
        }

        public static void WriteLineThr(string message,
                                        [CallerMemberName] string callerName = "",
                                        [CallerLineNumber] int lineNumber = -1,
                                        [CallerFilePath] string filePath = "")
        {
            string file = filePath.Substring(filePath.LastIndexOf(FileSeparator) + 1) + "(" + lineNumber.ToString() + "):";
            file = file.PadRight(32);
            // The managed thread id is right-aligned in a field two characters wide, between the
            // file prefix and the marker.
            if (message.Length == 0)
                WriteLog(string.Format("{0}{1,2} - {2}().", file, Thread.CurrentThread.ManagedThreadId, callerName));
            else if (message[0] == '>')
                WriteLog(string.Format("{0}{1,2} ->{2}(): {3}", file, Thread.CurrentThread.ManagedThreadId, callerName, message.Substring(1)));
            else if (message[0] == '<')
                WriteLog(string.Format("{0}{1,2}<- {2}(): {3}", file, Thread.CurrentThread.ManagedThreadId, callerName, message.Substring(1)));
            else
                WriteLog(string.Format("{0}{1,2} - {2}(): {3}", file, Thread.CurrentThread.ManagedThreadId, callerName, message));
        }

        public static void Write(string format, params Object[] args)
        {
            WriteLog(string.Format(format, args));
        }

        public static void WriteLine(string format, params Object[] args)
        {
            WriteLog(string.Format(format, args));
        }

        private static void WriteLog(string message, string category)
        {
            WriteLog(category + ": " + message);
        }

        /// <summary>
        /// The ref parameters are only read. The control, scroller and activity are stored for
        /// later writes.
        /// </summary>
        public static void Redirect<T>(ref T outControl, ref ScrollView scroller, Activity uiActivity)
        {
            OutControl = outControl;
            ControlType = typeof(T);
            Scroller = scroller;
            UiActivity = uiActivity;
        }

        public static void Redirect<T>(ref T outControl, Activity uiActivity)
        {
            OutControl = outControl;
            ControlType = typeof(T);
            Scroller = null;
            UiActivity = uiActivity;
        }


        /// <summary>
        /// Only backslashes are treated as separators when the caller file path is shortened.
        /// </summary>
        private static readonly char FileSeparator = '\\';
        private static object OutControl = null;
        private static Type ControlType;
        private static ScrollView Scroller;
        private static Activity UiActivity = null;

        /// <summary>
        /// OutControl is cast to TextView inside the UI-thread callback, so it must be a TextView.
        /// The append and the scroll both run later on the UI thread, not at the time of the call.
        /// </summary>
        private static void WriteLog(string message)
        {
            if (UiActivity != null)
            {
                UiActivity.RunOnUiThread(() =>
                {
                    ((TextView)OutControl).Append(message + "\r\n");
                    // Scrolls to the bottom after each append, so the newest line stays in view.
                    if (Scroller != null)
                    {
                        Scroller.FullScroll(FocusSearchDirection.Down);
                    }
                });
            }
        }
    }
}
