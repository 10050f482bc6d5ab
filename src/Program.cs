using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace ShowMe
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // coordinates and sizes are in real pixels everywhere here, otherwise a
            // screen at 125% or 150% is cut off and the guide points at the wrong place.
            Native.SetProcessDpiAwarenessContext(new IntPtr(-4));   // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Test modes return before the goal handoff and the single-instance check, so they run
            // even while a guide is running.
            if (args.Length > 0 && args[0] == "--selftest")
                return SelfTest.Run();

            if (args.Length > 0 && args[0] == "--testwindow")
            {
                Application.Run(new TestWindow());
                return 0;
            }

            if (args.Length > 0 && args[0] == "--testchat")
            {
                Application.Run(new TestChat());
                return 0;
            }

            if (args.Length >= 2 && args[0] == "--looks")
                return Looks.Run(args[1]);

            // started with a goal: the goal (and any context) is handed off to a
            // fresh copy of the guide, which reads it when it starts.
            string goal = null;
            string context = null;
            // Arguments that aren't recognised are skipped.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--goal")
                {
                    // Exit code 2 is a bad call: a missing value, a value that looks like a flag,
                    // or a goal Handoff.Clean rejects.
                    if (i + 1 >= args.Length || args[i + 1].StartsWith("--") || Handoff.Clean(args[i + 1]) == null)
                        return 2;
                    goal = args[++i];
                }
                else if (args[i] == "--context")
                {
                    if (i + 1 >= args.Length || args[i + 1].StartsWith("--")) return 2;
                    context = args[++i];
                }
            }
            // context with nothing to add it to is a mistake in the call
            if (context != null && goal == null) return 2;
            if (goal != null)
            {
                // Written before the new copy starts so it is there when that copy looks. Exit
                // code 3 means the handoff failed.
                if (!Handoff.Write(goal, context)) return 3;
                try
                {
                    // Started with no arguments, so the new copy goes down the normal start path
                    // below.
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false });
                }
                catch (Exception) { return 3; }
                return 0;
            }

            bool first;
            using (var mutex = new Mutex(true, @"GuideMe.single", out first))
            {
                // Another copy already holds the mutex; this one leaves quietly with 0.
                if (!first) return 0;   // only one guide runs at a time
                Guide app;
                // A guide that fails to build shows the error and exits with 1.
                try { app = new Guide(); }
                catch (Exception err)
                {
                    MessageBox.Show(err.Message, "Show Me can't start");
                    return 1;
                }
                using (app) Application.Run(app.Context);
            }
            return 0;
        }
    }
}
