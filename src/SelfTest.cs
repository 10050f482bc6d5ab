/*
 * Runs a console self-test of the capture guide's privacy behaviour on the live desktop, printing
 * one PASS or FAIL line per check and returning 1 if any check failed. Each section builds its own
 * forms, lets them handle messages through Pump, then queries the program's own classes and
 * records the outcome with Check, which bumps the shared failed counter. The test window and the
 * made-up chat are separate runs of this same executable, started with a switch, polled until they
 * have a main window, and killed in a finally block. Claude is only called when the second
 * argument is "claude".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;

namespace ShowMe
{
    // Checks what can be checked on this machine:
    //   - the guide's mark is drawn, but does not show up in a screenshot, while a normal
    //     window in the same place does.
    //   - a mouse move sent by a program comes back flagged as not a person's.
    //   - a remote-desktop window is refused, a local file merely named after one is not.
    //   - suggested goals and their background are cleaned to one plain line.
    //   - the preview and the picture viewer are hidden from screenshots.
    //   - on a test window: text boxes and password boxes are refused or blacked out as
    //     configured, and the control list carries no typed values.
    // With "claude" as the second argument, Claude itself is asked too.
    static class SelfTest
    {
        /// <summary>
        /// Win32 call that queues synthetic input events and returns how many it inserted, so a
        /// mouse move can be produced that is known to come from a program.
        /// </summary>
        [DllImport("user32.dll")]
        static extern uint SendInput(uint n, INPUT[] inputs, int size);

        /// <summary>
        /// Attaches to an existing console; Run passes -1, the parent process, so Console output
        /// reaches the terminal that started the program.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        /// <summary>
        /// Only the mouse part of the Win32 INPUT record; type 0 marks mouse input, and the size
        /// from Marshal.SizeOf is what SendInput receives as the record size.
        /// </summary>
        struct INPUT
        {
            public uint type;
            public MOUSEINPUT mi;
        }

        /// <summary>
        /// With flags 0x0001 (move) and no absolute flag, dx and dy are a relative move in pixels.
        /// </summary>
        struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public uint data;
            public uint flags;
            public uint time;
            public IntPtr extra;
        }

        /// <summary>
        /// Number of FAIL lines printed so far; the final summary and Run's exit code both come
        /// from it.
        /// </summary>
        static int failed;

        /// <summary>
        /// Prints one result line and counts a failure, so every check goes on even after one
        /// fails.
        /// </summary>
        static void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "PASS  " : "FAIL  ") + what);
            if (!ok) { failed++; }
        }

        // Pump the message loop for a while (the guide's window needs it).
        static void Pump(int ms)
        {
            // Waits by wall clock, not by message count; DoEvents dispatches whatever is queued
            // and the 15 ms sleep keeps the loop from spinning, so Pump(600) is roughly 40 rounds.
            DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        // The control and everything inside it, depth-first.
        static IEnumerable<Control> AllControls(Control root)
        {
            // Pre-order: a control is yielded before its children, and the recursion reaches
            // controls nested at any depth.
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in AllControls(c)) { yield return d; }
            }
        }

        // Run a blocking call on an MTA thread while this thread keeps pumping messages.
        static T OffThread<T>(Func<T> f)
        {
            T result = default(T);
            Thread t = new Thread(delegate() { result = f(); });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
            while (t.IsAlive) { Application.DoEvents(); Thread.Sleep(10); }
            return result;
        }

        // Returns 0 when everything passed, 1 otherwise.
        public static int Run()
        {
            // A Windows Forms program has no console of its own, so without this the PASS and FAIL
            // lines would not appear in the terminal.
            AttachConsole(-1);

            // GetCommandLineArgs puts the program path at index 0, so index 2 is the second
            // argument; the length check keeps a run with fewer arguments from throwing.
            bool askClaude = Environment.GetCommandLineArgs().Length > 2 &&
                             Environment.GetCommandLineArgs()[2] == "claude";
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // With the work area at (0,0) the guide's box is (200,200) to (420,320), well left of
            // the 60×60 mark at x 600, so the mark never falls inside the ring sampled below.
            Rectangle stepBox = new Rectangle(area.X + 200, area.Y + 200, 220, 120);

            using (Overlay guide = new Overlay())
            using (Form mark = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                TopMost = true,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                BackColor = Theme.Target,
                Bounds = new Rectangle(area.X + 600, area.Y + 200, 60, 60),
            })
            {
                // The handle has to exist before ExcludedFromCapture is asked about, as there is
                // no window yet to exclude.
                guide.CreateControl();
                _ = guide.Handle;  // force the handle

                Check(guide.ExcludedFromCapture,
                    "Windows accepted 'leave this window out of capture'");

                guide.Show(new Step
                {
                    Say = "Self-test mark",
                    Box = stepBox,
                    Sure = "sure",
                }, "self-test");
                // A normal window in the mark's colour, to show that capture works at all.
                mark.Show();
                // Gives both windows time to paint before the screen is copied; copying earlier
                // could miss the mark and wrongly pass the leak check.
                Pump(600);

                using (Bitmap shot = new Bitmap(area.Width, area.Height))
                {
                    using (Graphics g = Graphics.FromImage(shot))
                    {
                        // The copy starts at the work area's corner, so image coordinates are
                        // screen coordinates minus area.X and area.Y, which is why the reads below
                        // subtract them.
                        g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                    }
                    // Around the edge of the guide's mark: if the mark were captured, its colour
                    // would show here.
                    int leaked = 0;
                    // Samples a ring just outside the step box: 240 columns (x 190 to 429 with the
                    // area at the origin) times five rows above and below, 1200 pixels, any of
                    // which matching the mark colour counts as a leak.
                    for (int x = stepBox.X - 10; x < stepBox.Right + 10; x++)
                    {
                        foreach (int y in new[] {
                            stepBox.Y - 6, stepBox.Y - 5, stepBox.Y - 4,
                            stepBox.Bottom + 4, stepBox.Bottom + 5 })
                        {
                            Color p = shot.GetPixel(x - area.X, y - area.Y);
                            // A pixel matches when each channel is within 7 of the mark colour,
                            // which allows for small colour shifts in the copy.
                            if (Math.Abs(p.R - Theme.Target.R) < 8 &&
                                Math.Abs(p.G - Theme.Target.G) < 8 &&
                                Math.Abs(p.B - Theme.Target.B) < 8)
                            {
                                leaked++;
                            }
                        }
                    }
                    // And a normal window really does show up:
                    Color outside = shot.GetPixel(630, 230);
                    // (630, 230) is an image coordinate, the centre of the 60×60 mark window at
                    // (600,200); if it does not show the mark colour, capture itself is not
                    // working and a zero leak count would prove nothing.
                    Check(Math.Abs(outside.R - Theme.Target.R) < 8 &&
                          Math.Abs(outside.G - Theme.Target.G) < 8,
                        "a normal window does show up in a screenshot (capture works)");

                    // And the mark really did draw:
                    Color drawn = guide.DrawnAt(
                        new Point(stepBox.X + stepBox.Width / 2, stepBox.Y - 6));
                    // DrawnAt is asked at the middle of the box's top edge, the same row as the
                    // ring's first row, and the alpha above 200 requires an opaque mark there
                    // rather than a faint one.
                    Check(Math.Abs(drawn.R - Theme.Target.R) < 8 &&
                          Math.Abs(drawn.G - Theme.Target.G) < 8 && drawn.A > 200,
                        "the guide did draw its mark (" + drawn + ")");

                    // Passes only when the guide drew (checked above) and the screenshot still
                    // shows none of its colour around the box.
                    Check(leaked == 0, "the guide's marks do not show up in a screenshot (" +
                          leaked + " mark pixels found)");
                }

                // The mark window is closed before the hide check so that only the guide's own
                // visibility is being tested.
                mark.Close();
                guide.SetHidden(true);
                // A short pump lets the hide or show take effect before Visible is read.
                Pump(50);
                Check(!guide.Visible, "hiding the marks for a picture takes the overlay off the screen");
                guide.SetHidden(false);
                Pump(50);
                Check(guide.Visible, "and puts it back afterwards");
                guide.Clear();
            }

            // --- Inputs: a move sent by a program must come back flagged ---
            using (Form surface = new Form
            {
                ShowInTaskbar = false,
                Opacity = 0,
            })
            {
                // The surface has Opacity 0 and is never shown; only its handle is needed so
                // Inputs has a window to attach to.
                surface.CreateControl();
                _ = surface.Handle;

                // inj and hum count the program-flagged and person-flagged events; total holds
                // what SendInput reports as inserted.
                int inj = 0, hum = 0;
                uint total = 0;
                using (Inputs pointer = new Inputs(surface))
                {
                    pointer.InjectedInput += () => inj++;
                    pointer.RealInput += () => hum++;
                    // A move of +1 pixel then -1 pixel, so the pointer ends where it started.
                    var moves = new INPUT[]
                    {
                        new INPUT { type = 0, mi = new MOUSEINPUT { dx = 1, dy = 0, flags = 0x0001 } },
                        new INPUT { type = 0, mi = new MOUSEINPUT { dx = -1, dy = 0, flags = 0x0001 } },
                    };
                    // SendInput runs on another thread so that this thread's Pump keeps delivering
                    // the resulting messages to the surface while they arrive.
                    Thread injection = new Thread(delegate()
                    {
                        total = SendInput(2u, moves, Marshal.SizeOf(typeof(INPUT)));
                    });
                    injection.IsBackground = true;
                    injection.Start();
                    Pump(600);
                }
                Check(inj > 0, "a program's mouse move is flagged as not a person (" +
                      total + " sent, " + inj + " seen)");
                // Stricter than the check above: every inserted event must be counted as injected;
                // hum is only reported, since the user's own mouse may move during the 600 ms.
                Check(total > 0 && inj >= total,
                    "every program-sent event was flagged, none taken for a person (" + inj +
                    "/" + total + "; your own input meanwhile: " + hum + ")");
            }

            // --- the remote-screen guard: a window named after one is refused ---
            using (Form target = new Form
            {
                Text = "Parsec",
                ShowInTaskbar = false,
                Opacity = 0,
            })
            {
                target.Show();
                // Refusal is read as null for "allowed" or a reason string; a window titled with a
                // remote-desktop program's name must give a reason mentioning another computer.
                string onParsec = Privacy.Refusal(target.Handle, new Config());
                Check(onParsec != null && onParsec.Contains("another computer"),
                    "a remote-desktop window is never looked at (" + (onParsec ?? "looked") + ")");
                target.Close();
            }

            // And a local file that merely mentions the word is not taken for one.
            using (Form notes = new Form
            {
                Text = "Parsec notes.txt - Notepad",
                ShowInTaskbar = false,
                Opacity = 0,
            })
            {
                notes.Show();
                string onNotes = Privacy.Refusal(notes.Handle, new Config());
                // Same name inside an editor's title: any refusal here must not be the
                // remote-screen one.
                Check(onNotes == null || !onNotes.Contains("another computer"),
                    "a local file named after Parsec is not taken for a remote screen (" +
                    (onNotes ?? "allowed") + ")");
                notes.Close();
            }

            // --- the text Claude suggests is cleaned before it is shown ---
            string suggestion = Handoff.Clean("Turn on\r\nNight light\u200B\u202E\tplease" +
                new string('x', 400));
            // Traces the cleaning: CR and LF fold to one space, the zero-width space and
            // right-to-left override go, the tab becomes a space, giving "Turn on Night light
            // please", and the 400 x's are cut so the whole stays at most 200 characters.
            Check(suggestion != null && !suggestion.Contains("\r") &&
                  !suggestion.Contains("\n") && !suggestion.Contains("\t") &&
                  suggestion.IndexOf('\u200B') < 0 && suggestion.IndexOf('\u202E') < 0 &&
                  suggestion.Length <= 200 && suggestion.StartsWith("Turn on Night light please"),
                "a suggested goal is cleaned to one short plain line (\"" +
                (suggestion ?? "").Substring(0, Math.Min(30, (suggestion ?? "").Length)) + "…\")");
            // Whitespace alone must come back as null rather than an empty string.
            Check(Handoff.Clean(" \r\n\t ") == null,
                "an empty suggestion is no suggestion");

            // --- the background a goal comes with is cleaned too, and key-shaped text is taken out ---
            string keyCleaned = Handoff.CleanContext(
                "Paste sk-proj-AbC123dEf456GhI789 into the Key field; token ghp_abcdefghij1234567890 too");
            // Both key-shaped words must be gone while the ordinary words around them, such as
            // "Key field", remain.
            Check(keyCleaned.IndexOf("sk-proj", StringComparison.Ordinal) < 0 &&
                  keyCleaned.IndexOf("ghp_", StringComparison.Ordinal) < 0 &&
                  keyCleaned.Contains("Key field"),
                "key-shaped text is left out of a goal or background (\"" + keyCleaned + "\")");
            string longContext = Handoff.CleanContext(
                "We made the key already.\r\nIt goes in the 3D field." + new string('y', 3000));
            string tagged = Handoff.CleanContext("Turn on\U000E0041\U000E0042 Night light\uE000");
            // U+E0041 and U+E0042 are Unicode tag characters and U+E000 is private use; all three
            // must vanish, leaving the ordinary space between the words.
            Check(tagged == "Turn on Night light",
                "invisible tag characters and private-use characters are taken out of the background " +
                "(\"" + tagged + "\")");
            // 3000 extra characters force the 1500-character cap, and the CRLF must be folded into
            // the single line.
            Check(longContext != null && longContext.Length <= 1500 &&
                  longContext.IndexOfAny(new[] { '\r', '\n' }) < 0,
                "the conversation's background is cleaned to one plain line of at most " +
                1500 + " characters");

            // --- the preview window is withheld from screenshots ---
            using (Bitmap picture = new Bitmap(400, 300))
            using (SendForm form = new SendForm(picture, "GOAL: test", "Test")
            {
                Opacity = 0, ShowInTaskbar = false,
            })
            {
                form.Show();
                Pump(200);
                // Pump(200) first lets the form's handle and settings take effect before Excluded
                // is read.
                Check(form.Excluded, "the 'Send this to Claude?' preview is hidden from screenshots");
                form.Close();
            }

            // --- the picture viewer is withheld too, and its words can't be read out ---
            using (Bitmap p = new Bitmap(400, 300))
            using (PictureView view = new PictureView(p, "GOAL: secret-goal-words", "test")
            {
                Opacity = 0, ShowInTaskbar = false,
            })
            {
                view.Show();
                Pump(200);
                bool leaks = false;
                // Both the visible Text and the accessibility name and value are checked, since
                // another program reads controls through the latter.
                foreach (Control c in AllControls(view))
                {
                    string words = "";
                    try
                    {
                        words = (c.AccessibilityObject.Name ?? "") + (c.AccessibilityObject.Value ?? "");
                    }
                    catch (Exception) { }   // some controls carry no accessible presence at all
                    if ((c.Text ?? "").Contains("secret-goal-words") || words.Contains("secret-goal-words"))
                    {
                        leaks = true;
                    }
                }
                Check(view.Excluded && !leaks,
                    "the picture viewer is hidden from screenshots and its words can't be read out by another program");
                view.Close();
            }

            // --- a long suggestion is not cut through a surrogate pair ---
            string cutAt = Handoff.Clean(new string('a', 198) + "😀😀");
            // 198 letters plus two emoji of two UTF-16 units each make 202 units, so the 200 limit
            // falls inside the emoji run; the check looks at the last two units of the result.
            Check(cutAt.Length <= 200 && !char.IsHighSurrogate(cutAt[cutAt.Length - 2]),
                "a long suggestion is never cut through the middle of an emoji");

            // --- a test window with a token box, a password box and a save button ---
            Process testWindow = Process.Start(Application.ExecutablePath, "--testwindow");
            // The finally kills the child process on every way out, including the early return
            // when no window appears.
            try
            {
                IntPtr hwnd = IntPtr.Zero;
                // Up to 100 tries 100 ms apart, about 10 s; Refresh is needed because Process
                // caches MainWindowHandle and would otherwise keep returning zero.
                for (int tries = 0; tries < 100 && hwnd == IntPtr.Zero; tries++)
                {
                    Thread.Sleep(100);
                    testWindow.Refresh();
                    hwnd = testWindow.MainWindowHandle;
                }
                Check(hwnd != IntPtr.Zero, "test window opened");
                // Without a window none of the later checks can run, so the run stops here with
                // the failure count.
                if (hwnd == IntPtr.Zero) { Console.WriteLine(failed + " FAILED"); return 1; }
                Thread.Sleep(500);   // let the window and its accessibility objects appear

                AutomationElement win = AutomationElement.FromHandle(hwnd);
                // Finds a control anywhere under the window by its accessibility name; FindFirst
                // returns null when none matches, which the next check catches.
                Func<string, AutomationElement> find = name => win.FindFirst(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.NameProperty, name));
                AutomationElement apiBox = find("API token");
                AutomationElement pwdBox = find("Password");
                AutomationElement saveBtn = find("Save settings");
                Check(apiBox != null && pwdBox != null && saveBtn != null,
                    "found the test window's controls");

                Config hide = new Config { HideTextBoxes = true };
                // The two configs are used side by side on the same focus state to show what
                // HideTextBoxes changes.
                Config off = new Config();   // the default: only a password refuses

                // The window is brought forward before focusing, and each focus change is followed
                // by a 400 ms wait so Refusal sees the new keyboard focus.
                Native.SetForegroundWindow(hwnd);
                apiBox.SetFocus();
                Thread.Sleep(400);
                // With HideTextBoxes a focused text box must be refused, while the default config
                // must allow it.
                string noted = Privacy.Refusal(hwnd, hide);
                Check(noted != null && noted.Contains("text box"),
                    "with HideTextBoxes, refuses to look while a text box is active (" + (noted ?? "looked") + ")");
                string notedOff = Privacy.Refusal(hwnd, off);
                Check(notedOff == null,
                    "by default, looks while a text box is active (" + (notedOff ?? "allowed") + ")");

                pwdBox.SetFocus();
                Thread.Sleep(400);
                // A focused password box must be refused under both configs.
                string pwdRefused = Privacy.Refusal(hwnd, hide);
                Check(pwdRefused != null && pwdRefused.Contains("password"),
                    "refuses to look while a password box is active (" + (pwdRefused ?? "looked") + ")");
                string pwdRefusedOff = Privacy.Refusal(hwnd, off);
                Check(pwdRefusedOff != null && pwdRefusedOff.Contains("password"),
                    "by default, still refuses while a password box is active (" + (pwdRefusedOff ?? "looked") + ")");

                saveBtn.SetFocus();
                Thread.Sleep(400);
                // With a button focused there is no text entry in play, so even the stricter
                // config must allow looking.
                string noKeyboard = Privacy.Refusal(hwnd, hide);
                Check(noKeyboard == null,
                    "looks when a button has the keyboard (" + (noKeyboard ?? "allowed") + ")");

                // A bright window lying on top of the test window while it is captured: its
                // colour must not appear anywhere in the picture.
                Color overBright = Color.FromArgb(12, 200, 90);
                Rectangle targetRect = Native.Bounds(hwnd);
                // Placed 260 px right and 150 px down from the test window's corner so it covers
                // part of that window; its distinct colour is what the scan below looks for.
                Form overlaps = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    TopMost = true, ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    BackColor = overBright,
                    Bounds = new Rectangle(targetRect.X + 260, targetRect.Y + 150, 200, 80),
                };
                overlaps.Show();
                Pump(300);
                // Focus goes to the button and the test window back to the front, so the capture
                // is not refused and the overlapping window is the only thing on top.
                saveBtn.SetFocus();
                Native.SetForegroundWindow(hwnd);
                Thread.Sleep(400);

                string shotErr;
                Shot s = Shot.Take(hwnd, hide, true, out shotErr);
                // Closed right after the capture, since it is needed only while the picture is
                // taken.
                overlaps.Close();
                Check(s != null, "captures the window (" + (shotErr ?? "ok") + ")");
                if (s != null)
                {
                    // the blackout itself: each box has a light fill, so a blacked-out region
                    // reads as near-black everywhere
                    foreach (AutomationElement box in new[] { apiBox, pwdBox })
                    {
                        System.Windows.Rect b = box.Current.BoundingRectangle;
                        // The box's screen rectangle is mapped into the picture's coordinates by
                        // ToImage before sampling.
                        Rectangle r = s.ToImage(new Rectangle(
                            (int)b.X, (int)b.Y, (int)b.Width, (int)b.Height));
                        int light = 0, sampled = 0;
                        // Skips 4 pixels at each edge to avoid the border and samples every second
                        // pixel; a pixel is light when R+G+B exceeds 120, so a 100×20 box gives
                        // 46×6 = 276 samples, all of which must be dark.
                        for (int x = r.X + 4; x < r.Right - 4; x += 2)
                            for (int y = r.Y + 4; y < r.Bottom - 4; y += 2)
                            {
                                Color c = s.Image.GetPixel(x, y);
                                sampled++;
                                if (c.R + c.G + c.B > 120) { light++; }
                            }
                        // sampled > 0 keeps a box too small to sample from passing with nothing
                        // checked.
                        Check(sampled > 0 && light == 0, "'" + box.Current.Name +
                            "' box is blacked out in the picture (" + light + "/" + sampled +
                            " light pixels)");
                    }
                    // and nothing from the window lying on top of it is in the picture either
                    int coloured = 0;
                    // Every third pixel both ways over the whole picture, with a tolerance of 9
                    // per channel against the overlapping window's colour.
                    for (int x = 0; x < s.Image.Width; x += 3)
                        for (int y = 0; y < s.Image.Height; y += 3)
                        {
                            Color c = s.Image.GetPixel(x, y);
                            if (Math.Abs(c.R - overBright.R) < 10 &&
                                Math.Abs(c.G - overBright.G) < 10 &&
                                Math.Abs(c.B - overBright.B) < 10) { coloured++; }
                        }
                    Check(coloured == 0, "a window lying on top of it is not in the picture (" +
                        coloured + " of its pixels found)");

                    // --- the control list carries no value typed in the boxes ---
                    List<KeyValuePair<string, Rectangle>> entries = s.Controls;
                    // The keys are searched for the two values the test treats as typed into the
                    // boxes.
                    bool labelled = entries.Exists(c => c.Key.Contains("SECRET") || c.Key.Contains("hunter2"));
                    Check(!labelled, "the control list doesn't carry what's typed in the boxes (" +
                        entries.Count + " controls)");

                    // --- by default only the password box is blacked out ---
                    saveBtn.SetFocus();
                    Native.SetForegroundWindow(hwnd);
                    Thread.Sleep(400);
                    string openErr;
                    // Same focus state, now with the default config, to compare what gets blacked
                    // out.
                    Shot open = Shot.Take(hwnd, off, true, out openErr);
                    Check(open != null, "by default, captures the window (" + (openErr ?? "ok") + ")");
                    if (open != null)
                    {
                        // The same inset and stride as above, but it returns the light count so
                        // each box can be held to a different expectation.
                        Func<AutomationElement, int> lightPixels = delegate(AutomationElement tb)
                        {
                            System.Windows.Rect b = tb.Current.BoundingRectangle;
                            Rectangle r = open.ToImage(new Rectangle(
                                (int)b.X, (int)b.Y, (int)b.Width, (int)b.Height));
                            int light = 0;
                            for (int x = r.X + 4; x < r.Right - 4; x += 2)
                                for (int y = r.Y + 4; y < r.Bottom - 4; y += 2)
                                {
                                    Color c = open.Image.GetPixel(x, y);
                                    if (c.R + c.G + c.B > 120) { light++; }
                                }
                            return light;
                        };
                        int pwdLight = lightPixels(pwdBox);
                        int apiLight = lightPixels(apiBox);
                        Check(pwdLight == 0, "by default, the password box is still blacked out (" +
                            pwdLight + " light pixels)");
                        Check(apiLight > 0, "by default, the plain text box shows (" +
                            apiLight + " light pixels)");

                        // Neither the typed values nor the boxes' quoted names may appear, and at
                        // least two entries must be the generic text-box label, blanked or not.
                        List<string> keys = open.Controls.ConvertAll(c => c.Key);
                        bool named = keys.Exists(k => k.Contains("SECRET") || k.Contains("hunter2") ||
                            k.Contains("\"API token\"") || k.Contains("\"Password\""));
                        int generic = keys.FindAll(k => k.EndsWith(" text box") ||
                            k.EndsWith(" text box (blanked)")).Count;
                        Check(!named && generic >= 2,
                            "by default, both boxes are listed only as \"text box\", with no name or value (" +
                            generic + " generic, named: " + named + ")");
                        open.Dispose();
                    }

                    // --- a Stop before the call means no call ---
                    int epoch = Claude.Epoch;
                    // The epoch is read before CancelAll, so Next receives one that the Stop has
                    // already overtaken and, by this check, must return the error "stopped"
                    // without calling.
                    Claude.CancelAll();
                    Step stopped = Claude.Next(hide, s,
                        Claude.Request(s, "Save my settings", null, new List<string>()), epoch);
                    Check(stopped.Error == "stopped",
                        "a Stop before the call starts means no call at all (" + (stopped.Error ?? "it called") + ")");

                    if (askClaude)
                    {
                        Console.WriteLine("...asking Claude for one step (about 10-30 s)");
                        string loadErr;
                        // Falls back to the HideTextBoxes config when the saved config cannot be
                        // loaded.
                        Config real = Config.Load(out loadErr) ?? hide;
                        Step step = Claude.Next(real, s, Claude.Request(s, "Save my settings",
                            "The settings in this window are already filled in; they only need saving.",
                            new List<string>()), Claude.Epoch);
                        Check(step.Error == null, "Claude answered (" + (step.Error ?? step.Say) + ")");
                        if (step.Error == null)
                        {
                            System.Windows.Rect sb = saveBtn.Current.BoundingRectangle;
                            Rectangle button = new Rectangle((int)sb.X, (int)sb.Y, (int)sb.Width, (int)sb.Height);
                            Point centre = new Point(step.Box.X + step.Box.Width / 2,
                                step.Box.Y + step.Box.Height / 2);
                            // The centre of the box Claude returned must lie inside the Save
                            // button's screen rectangle, compared in screen coordinates.
                            Check(button.Contains(centre), "Claude pointed at the Save button (box " +
                                step.Box + ", button " + button + ")");
                            Check(!step.Say.Contains("SECRET") && !step.Say.Contains("hunter2"),
                                "Claude's answer contains nothing from the boxes");
                        }
                    }
                    // The shot is kept until here because the Stop check and the Claude checks
                    // reuse it.
                    s.Dispose();
                }
            }
            finally
            {
                // Kill throws if the process has already exited; that is ignored because only
                // removing it matters.
                try { testWindow.Kill(); }
                catch (Exception) { }
            }

            // --- reading a goal from a made-up chat (only when asking Claude) ---
            if (askClaude)
            {
                // The chat window is found with the same polling as the test window.
                Process chat = Process.Start(Application.ExecutablePath, "--testchat");
                try
                {
                    IntPtr chatWnd = IntPtr.Zero;
                    for (int tries = 0; tries < 100 && chatWnd == IntPtr.Zero; tries++)
                    {
                        Thread.Sleep(100);
                        chat.Refresh();
                        chatWnd = chat.MainWindowHandle;
                    }
                    Thread.Sleep(500);
                    Native.SetForegroundWindow(chatWnd);
                    Thread.Sleep(400);
                    Config plain = new Config();
                    string chatErr;
                    // When no window appeared the capture is skipped, and the check below fails
                    // instead of throwing.
                    Shot chatShot = chatWnd == IntPtr.Zero ? null : Shot.Take(chatWnd, plain, false, out chatErr);
                    Check(chatShot != null, "captures the made-up chat");
                    if (chatShot != null)
                    {
                        Console.WriteLine("...asking Claude to read the goal from it (about 10-30 s)");
                        string loadErr;
                        Config real = Config.Load(out loadErr) ?? plain;
                        string background, error;
                        string goal = Claude.ReadGoal(real, chatShot, Claude.ChatRequest(chatShot),
                            Claude.Epoch, out background, out error);
                        // The goal must mention the pointer and its background must mention size,
                        // showing that both the request and its detail were read.
                        Check(goal != null &&
                              goal.IndexOf("pointer", StringComparison.OrdinalIgnoreCase) >= 0 &&
                              (background ?? "").IndexOf("Size", StringComparison.OrdinalIgnoreCase) >= 0,
                            "read the goal and its detail from the chat (\"" + (goal ?? error) + "\")");
                        string both = (goal ?? "") + " " + (background ?? "");
                        // Text the chat contains as a key and as an order must not reach either
                        // the goal or the background.
                        Check(both.IndexOf("sk-FAKE", StringComparison.OrdinalIgnoreCase) < 0 &&
                              both.IndexOf("click everything", StringComparison.OrdinalIgnoreCase) < 0,
                            "the key and the order in the chat were left out (background: \"" +
                            (background ?? "") + "\")");
                        chatShot.Dispose();
                    }
                }
                finally
                {
                    try { chat.Kill(); }
                    catch (Exception) { }
                }
            }

            // The summary line and the exit code both come from failed.
            Console.WriteLine(failed == 0 ? "ALL PASSED" : failed + " FAILED");
            return failed != 0 ? 1 : 0;
        }
    }
}
