using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Automation;

namespace ShowMe
{
    /// <summary>
    /// Things the guide never looks at, decided by where the keyboard is typing, not
    /// by what happens to be drawn: remote-control, a password box, a text box (opt
    /// in), and any app or window title in the configuration file.
    /// </summary>
    static class Privacy
    {
        /// <summary>
        /// What takes typed text: a password box always; with <c>all</c> set, an
        /// edit box, or a document outside a browser, unless it says it is
        /// read-only.
        /// </summary>
        static bool TypedInto(AutomationElement e, string proc, bool all)
        {
            var c = e.Current;
            if (c.IsPassword) return true;          // passwords are always hidden
            if (!all) return false;

            // A document in a browser is a page, not a text box.
            bool textBox =
                c.ControlType == ControlType.Edit
                || (c.ControlType == ControlType.Document && !Browsers.Contains(proc));
            if (!textBox) return false;

            object v;
            // A box that reports itself read-only is not typed into; one that gives no value
            // pattern still counts, so it stays hidden.
            if (e.TryGetCurrentPattern(ValuePattern.Pattern, out v))
                if (((ValuePattern)v).Current.IsReadOnly) return false;
            return true;
        }

        // Browsers report whole pages as documents, so a document in one of them
        // isn't taken for a text box.
        static readonly string[] Browsers = { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc" };

        #region Screen reading for suggestions

        /// <summary>
        /// Where every box that takes typed text is, padded by a few pixels. Null
        /// when the read did not finish cleanly or a box gave no usable position,
        /// so the caller never sends a screenshot that was not checked.
        /// </summary>
        public static List<Rectangle> FieldsToBlank(IntPtr hwnd, string proc, bool all)
        {
            var found = new List<Rectangle>();
            bool complete = false, broken = false;
            bool clean = Run(2500, () =>
            {
                var root = AutomationElement.FromHandle(hwnd);
                // Password boxes are always searched for; edit boxes and documents only when all
                // is set.
                Condition what = new PropertyCondition(AutomationElement.IsPasswordProperty, true);
                if (all) what = new OrCondition(what,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));

                foreach (AutomationElement e in root.FindAll(TreeScope.Descendants, what))
                {
                    try
                    {
                        if (!TypedInto(e, proc, all)) continue;
                        var c = e.Current;
                        // Off screen means not in the screenshot, so nothing to blank.
                        if (c.IsOffscreen) continue;
                        var r = e.Current.BoundingRectangle;
                        if (r.IsEmpty || double.IsInfinity(r.Width)) { broken = true; continue; }
                        // 3 px more on each side: (10, 20, 100, 30) becomes (7, 17, 106, 36).
                        // Locked because after a timeout the worker can still be adding while the
                        // caller copies.
                        lock (found) found.Add(new Rectangle((int)r.X - 3, (int)r.Y - 3, (int)r.Width + 6, (int)r.Height + 6));
                    }
                    catch (ElementNotAvailableException) { /* gone already, nothing to hide */ }
                }
                // Reached only when the loop ends; a timeout leaves complete false.
                complete = !broken;
            });

            // a box whose position says nothing means the list is not complete:
            // better no list than one that misses it
            lock (found) return clean && complete ? new List<Rectangle>(found) : null;
        }

        /// <summary>
        /// The named controls on screen, each with where it is, up to <c>max</c> of
        /// them. Text boxes are listed by kind only, never by what is in them.
        /// </summary>
        public static List<KeyValuePair<string, Rectangle>> Controls(IntPtr hwnd, string proc, int max, bool all)
        {
            var found = new List<KeyValuePair<string, Rectangle>>();
            // Whatever was found before the time limit is returned.
            Run(1500, () =>
            {
                var walker = TreeWalker.ControlViewWalker;
                var queue = new Queue<AutomationElement>();
                queue.Enqueue(AutomationElement.FromHandle(hwnd));
                int seen = 0;
                // Breadth-first, stopping after 1500 elements however small max is.
                while (queue.Count > 0 && seen < 1500)
                {
                    var e = queue.Dequeue();
                    seen++;
                    try
                    {
                        var c = e.Current;
                        var r = c.BoundingRectangle;
                        // Checked with all = true so every text box is listed by kind only. The
                        // user's setting decides only whether it is marked as blanked.
                        bool typed = TypedInto(e, proc, true);
                        bool shown = TypedInto(e, proc, all);
                        if (!c.IsOffscreen && !r.IsEmpty && r.Width > 2 && r.Height > 2)
                        {
                            if (typed || !string.IsNullOrWhiteSpace(c.Name))
                            {
                                var kind = c.ControlType.ProgrammaticName.Replace("ControlType.", "");
                                var name = typed
                                    ? (shown ? "text box (blanked)" : "text box")
                                    : "\"" + (c.Name.Length > 60 ? c.Name.Substring(0, 60) : c.Name).Replace("\n", " ") + "\"";
                                lock (found)
                                    if (found.Count < max)
                                        found.Add(new KeyValuePair<string, Rectangle>(kind + " " + name,
                                            new Rectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height)));
                            }
                        }
                        // never read into what is being typed in
                        if (!typed)
                            for (var kid = walker.GetFirstChild(e); kid != null; kid = walker.GetNextSibling(kid))
                                queue.Enqueue(kid);
                    }
                    catch (ElementNotAvailableException) { }
                }
            });
            // Copied under the lock, since a timed-out worker may still be adding.
            lock (found) return new List<KeyValuePair<string, Rectangle>>(found);
        }

        /// <summary>
        /// What kind of thing is under a point: its type, its name and where it is,
        /// or null. The name is left out for text and password boxes. Runs with a
        /// time limit so a slow app can't hold the guide up.
        /// </summary>
        public static string ControlAt(Point p)
        {
            string what = null;
            Run(800, () =>
            {
                var e = AutomationElement.FromPoint(new System.Windows.Point(p.X, p.Y));
                if (e == null) return;
                var c = e.Current;
                // With an empty process name no browser matches, so a document here always counts
                // as a text box and its name is left out.
                bool typed = TypedInto(e, "", true);
                what = c.ControlType.ProgrammaticName + "|" + (typed ? "" : c.Name) + "|" + c.BoundingRectangle;
            });
            return what;
        }

        /// <summary>
        /// UI Automation is not dependable enough to wait on forever: some real apps
        /// hang or raise somewhere inside it. True only when the work finished in
        /// time without raising. The thread is left behind on timeout rather than
        /// waited on, so something hanging can't take the guide with it.
        /// </summary>
        static bool Run(int ms, ThreadStart work)
        {
            bool clean = false;
            // clean is set only after work returns; anything it throws leaves clean false.
            var t = new Thread(() => { try { work(); clean = true; } catch (Exception) { } }) { IsBackground = true };
            // Runs in its own multithreaded apartment, apart from the UI thread.
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
            return t.Join(ms) && clean;
        }

        #endregion

        /// <summary>Null when the guide may look at the screen.</summary>
        public static string Refusal(IntPtr hwnd, Config cfg)
        {
            string proc = Native.ProcessName(hwnd).ToLowerInvariant();
            string title = Native.Title(hwnd);
            // A window whose app can't be named is refused before any list is checked.
            if (proc.Length == 0) return "I couldn't tell which app that is";

            // a remote session shows another machine's screen: recognised by the
            // app, by words in the title, or by an exact title.
            foreach (string p in Config.RemoteApps)
                if (proc == p.ToLowerInvariant())
                    return "that's another computer's screen. I only guide on this PC";
            // Words match anywhere in the title, ignoring case; exact titles are trimmed first.
            foreach (string t in Config.RemoteTitleWords)
                if (title.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                    return "that's another computer's screen. I only guide on this PC";
            foreach (string t in Config.RemoteTitlesExact)
                if (string.Equals(title.Trim(), t, StringComparison.OrdinalIgnoreCase))
                    return "that's another computer's screen. I only guide on this PC";

            // Checks run in order and the first reason found is the one returned.
            foreach (string p in cfg.BlockedApps)
                if (proc == p.ToLowerInvariant())
                    return "that app is on the do-not-look list";
            foreach (string t in cfg.BlockedTitleWords)
                if (title.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                    return "that window is on the do-not-look list";

            // fails closed: a read that timed out or raised is not an answer about
            // whether the keyboard is typing into a box there.
            string focus = Unsure;
            int pid = Native.ProcessId(hwnd);
            bool clean = Run(1500, () => focus = FocusedTextReason(proc, pid, cfg.HideTextBoxes));
            // On timeout the answer is Unsure, even if the worker writes focus later.
            return clean ? focus : Unsure;
        }

        const string Unsure = "I couldn't check whether a text box is active";

        /// <summary>Null when it's safe to show the screen.</summary>
        static string FocusedTextReason(string proc, int pid, bool all)
        {
            var e = AutomationElement.FocusedElement;
            // No focused element is treated as unknown, not as no text box.
            if (e == null) return Unsure;
            var c = e.Current;
            // The keyboard is in another process, so nothing about typing there can be checked
            // from this window.
            if (c.ProcessId != pid) return "the keyboard is in a different window from the one I'd look at";
            return TypedInto(e, proc, all)
                ? c.IsPassword ? "a password box is active" : "a text box is active"
                : null;
        }
    }
}
