/*
 * Runs a guided-help session for whichever window is in front. A hotkey opens a goal box, and the
 * goal can also be offered by a handoff file or read from a chat window. The code then captures
 * the target window on a background thread, sends the picture and goal to Claude, and shows the
 * returned step as marks on an overlay. The session moves through the State values and is driven
 * by input events, timers and a file watcher. Every asynchronous result is checked against a
 * shared generation counter and dropped if the counter has moved on. Confirmations count only when
 * the person's own Enter or click landed on the dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ShowMe
{
    // The state machine. It gets a goal, looks at the screen, asks Claude what to do
    // next, and shows the answer. Then it waits for the person to do it before looking
    // again.
    internal sealed class Guide : IDisposable
    {
        /// <summary>
        /// Idle means nothing is running. Starting covers the goal box and chat picking or reading.
        /// Looking means a capture or Claude call is in flight. Confirming means the send preview
        /// is open. Showing means a step's marks are up. Paused waits for the look-again key, or,
        /// when pausedForFront is set, for the target window to come back.
        /// </summary>
        private enum State { Idle, Starting, Looking, Confirming, Showing, Paused }

        /// <summary>
        /// The tray balloon is reused for many messages, so a balloon click opens the last picture
        /// only when the text starts with this prefix.
        /// </summary>
        private const string SawNote = "Claude looked at ";
        /// <summary>
        /// These are the Win32 left-button press and release message ids and the Enter virtual-key
        /// code, compared against what Inputs reports.
        /// </summary>
        private const int WmLButtonDown = 0x0201;
        private const int WmLButtonUp = 0x0202;
        private const uint VkReturn = 0x0D;

        /// <summary>
        /// Used by Ours to recognise this process's own windows (overlay, dialogs), so they are
        /// never taken as the target or as a picked chat.
        /// </summary>
        private static readonly int OwnPid = Process.GetCurrentProcess().Id;

        /// <summary>
        /// The Quit menu item ends this context's message loop with ExitThread.
        /// </summary>
        public readonly ApplicationContext Context = new ApplicationContext();

        private readonly Overlay overlay = new Overlay();
        private readonly Inputs inputs;
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly Timer settle = new Timer { Interval = 900 };   // wait for animations to finish
        private readonly Timer watch = new Timer { Interval = 500 };    // check for the person leaving

        private Config cfg;
        private State state = State.Idle;
        private string goal;
        private string background;
        private bool sendingApproved;
        /// <summary>
        /// Kept while the send preview is modal, so Stop and OnInjected can close it from outside.
        /// </summary>
        private PrivateDialog confirming;
        /// <summary>
        /// The context that came with the handed-off suggestion, passed to the goal box beside it.
        /// </summary>
        private string suggestionContext;
        private GoalForm asking;
        private int keysWhileAsking;         // real inputs while the goal box is up (a count, never what was typed)
        private DateTime lastRealInput;      // last key or click from a person
        private IntPtr target;               // the window being guided
        /// <summary>
        /// The signature of the picture the current step was based on; LookIfChanged compares a
        /// fresh capture against it.
        /// </summary>
        private byte[] lastSignature;
        /// <summary>
        /// Window keys from WindowKey. In any ask mode other than "every time" or "never", a window
        /// in this set skips the preview. The set is cleared at each new session and whenever the
        /// ask setting changes.
        /// </summary>
        private readonly HashSet<string> approved = new HashSet<string>();
        /// <summary>
        /// Step texts said so far, plus notes such as a window switch; passed to Claude.Request
        /// with each look.
        /// </summary>
        private readonly List<string> history = new List<string>();
        private Rectangle stepBounds;        // where the marks for the current step were placed
        private string markedControl;        // what the mark points at
        /// <summary>
        /// Keeps WatchStep from queueing a second control probe while one is still running.
        /// </summary>
        private bool checkingMark;
        private int generation;              // bumped to abandon work in flight
        /// <summary>
        /// Counts how many times in a row the screen differed between the picture Claude answered
        /// and the check afterwards. Answered retries while the count is 0 or 1 and gives up on the
        /// third mismatch. A match resets it, and so does BeginGuiding.
        /// </summary>
        private int staleRetries;

        /// <summary>
        /// Polls the cursor every 40 ms so a sound can play when it enters a mark.
        /// </summary>
        private readonly Timer hover = new Timer { Interval = 40 };

        /// <summary>
        /// True when the pause only waits for the target window to come back or for a click
        /// elsewhere, with the watch timer still running. False when the pause needs the look-again
        /// key.
        /// </summary>
        private bool pausedForFront;

        private IntPtr lastClickWindow;      // window the last real press landed on
        private DateTime lastClickAt;        // when it happened
        private Point lastClickPoint;        // where
        private DateTime lastEnterAt;        // last Enter press; see ByHand
        private DateTime leftDownAt;         // last left-button press down
        private DateTime leftUpAt;           // last left-button release
        private Point leftDownPoint;         // where it came down, screen coordinates
        private Point leftUpPoint;           // where it came up
        private IntPtr leftDownWindow;       // window that was under it coming down
        /// <summary>
        /// Numbers the steps in the overlay's status ("step 3").
        /// </summary>
        private int steps;

        private bool onMark;                 // cursor was over a mark last check

        /// <summary>
        /// A goal handed off through guide-offer.txt. suggestedAt dates it for SuggestionFresh, and
        /// OnHotkey uses it at most once.
        /// </summary>
        private string suggestion;
        private DateTime suggestedAt;
        private readonly FileSystemWatcher handoffWatch;

        /// <summary>
        /// pickingChat is set while waiting for a click on a chat window. readingChat is set while
        /// that window is being captured and read. chatSent is set once its picture has gone, so
        /// cancelling can say so. chatFor and chatForKey hold the window the goal is for and its
        /// identity, so a window that was replaced is noticed.
        /// </summary>
        private bool pickingChat;
        private bool readingChat;
        private bool chatSent;
        private string chatForKey;
        private IntPtr chatFor;

        /// <summary>
        /// The last picture that went to Claude, with its request, app name and local time; ShowSaw
        /// displays it.
        /// </summary>
        private Bitmap lastSent;
        private string lastSentRequest;
        private string lastSentApp;
        private DateTime lastSentAt;

        /// <summary>
        /// Reading Handle forces the overlay's window to exist before checking whether it is
        /// excluded from capture. Construction fails, with the overlay disposed, when exclusion
        /// didn't take.
        /// </summary>
        public Guide() {
            overlay.CreateControl();
            _ = overlay.Handle;
            if (!overlay.ExcludedFromCapture) {
                overlay.Dispose();
                throw new InvalidOperationException("Windows wouldn't hide the guide's marks from screen capture, so it won't run.");
            }

            inputs = new Inputs(overlay);
            inputs.Hotkey += OnHotkey;
            inputs.LookAgain += OnLookAgain;
            inputs.RealInput += OnRealInput;
            inputs.InjectedInput += OnInjected;
            inputs.DemoMode += OnDemo;
            // Any press except a left release updates lastClick*, which WatchStep uses to follow
            // the person to another window. The left down/up pair is what ByHand checks. A chat
            // pick is taken on the press, and a hit of zero or of the overlay itself is ignored.
            inputs.RealClick += (hit, at, msg) => {
                DateTime now = DateTime.UtcNow;
                if (msg != WmLButtonUp) {
                    lastClickWindow = hit;
                    lastClickAt = now;
                    lastClickPoint = at;
                }
                if (msg == WmLButtonDown) {
                    leftDownAt = now;
                    leftDownPoint = at;
                    leftDownWindow = hit;
                }
                if (msg == WmLButtonDown && pickingChat && hit != IntPtr.Zero && hit != overlay.Handle) {
                    ChatPicked(hit);
                }
                if (msg == WmLButtonUp) {
                    leftUpAt = now;
                    leftUpPoint = at;
                }
            };
            // Only the time of Enter is kept; ByHand accepts it within 1.5 s when Enter is allowed
            // to confirm.
            inputs.RealKeyDown += vk => {
                if (vk == VkReturn) {
                    lastEnterAt = DateTime.UtcNow;
                }
            };

            // A one-shot timer that OnRealInput restarts on every input, so it fires 900 ms after
            // the last one. Only then, if marks are still showing, does it check whether the
            // screen changed.
            settle.Tick += (s, e) => {
                settle.Stop();
                if (state == State.Showing) {
                    LookIfChanged();
                }
            };
            watch.Tick += (s, e) => WatchStep();
            hover.Tick += (s, e) => Hover();
            hover.Start();

            // The folder must exist before the watcher is created, since FileSystemWatcher rejects
            // a missing directory.
            Directory.CreateDirectory(Config.Folder);
            // SynchronizingObject raises the events on the overlay's UI thread. One write can
            // raise several events; each calls PickUpSuggestion, which returns at once when
            // Handoff.Take gives null.
            handoffWatch = new FileSystemWatcher(Config.Folder, "guide-offer.txt") {
                SynchronizingObject = overlay,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
            };
            handoffWatch.Created += (s, e) => PickUpSuggestion(true);
            handoffWatch.Renamed += (s, e) => PickUpSuggestion(true);
            handoffWatch.Changed += (s, e) => PickUpSuggestion(true);
            handoffWatch.EnableRaisingEvents = true;

            tray.Icon = Theme.TrayIcon();
            tray.BalloonTipClicked += (s, e) => {
                if ((tray.BalloonTipText ?? "").StartsWith(SawNote, StringComparison.Ordinal)) {
                    ShowSaw();
                }
            };
            tray.DoubleClick += (s, e) => ShowSaw();
            tray.Text = "Show Me: Ctrl+Alt+G";
            tray.Visible = true;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Stop guiding", null, (s, e) => Stop());
            menu.Items.Add("See what Claude last saw", null, (s, e) => ShowSaw());

            ToolStripMenuItem ask = new ToolStripMenuItem("Ask before sending a picture");
            foreach (string choice in Config.AskChoices) {
                ToolStripMenuItem item = new ToolStripMenuItem(Cap(choice)) { Tag = choice };
                item.Click += (s, e) => SetAsk(choice);
                ask.DropDownItems.Add(item);
            }
            // Reloads the settings each time the submenu opens, so the check mark follows the
            // saved file rather than cfg, which only loads at session start. An unreadable file
            // leaves every item unchecked.
            ask.DropDownOpening += (s, e) => {
                string ignored;
                Config now = Config.Load(out ignored);
                foreach (ToolStripMenuItem item in ask.DropDownItems) {
                    item.Checked = now != null && (string)item.Tag == now.AskBeforeSending;
                }
            };
            menu.Items.Add(ask);
            menu.Items.Add("Settings (do-not-look list, model)", null, (s, e) => Config.Open());
            // Stop runs first so timers, dialogs and Claude calls are cancelled before the message
            // loop ends.
            menu.Items.Add("Quit", null, (s, e) => {
                Stop();
                Context.ExitThread();
            });
            tray.ContextMenuStrip = menu;

            Balloon(3000, "Show Me", "Press Ctrl+Alt+G in the app you want help with.", ToolTipIcon.None);
            // Picks up an offer that was written before this instance started.
            PickUpSuggestion(true);
        }

        /// <summary>
        /// Stores the taken offer with its time and context. With announce false (from OnHotkey),
        /// it only refreshes the stored offer. When idle, the notice goes on the overlay; otherwise
        /// a balloon is used, because the overlay is busy with the session.
        /// </summary>
        private void PickUpSuggestion(bool announce = true) {
            DateTime at;
            string context;
            string offered = Handoff.Take(out at, out context);
            if (offered == null) {
                return;
            }
            suggestion = offered;
            suggestionContext = context;
            suggestedAt = at;
            if (!announce) {
                return;
            }
            if (state == State.Idle) {
                Notice("Claude has a goal ready for you. Go to the window it's about and press Ctrl+Alt+G.");
                return;
            }
            Balloon(5000, "Show Me", "A goal is waiting. Ctrl+Alt+G stops this guide; press it again in the window you want help with.", ToolTipIcon.None);
        }

        /// <summary>
        /// Changing to "never" has extra conditions. The preview must have been used at least once.
        /// TurnOffForm must return OK while excluded from capture. Its OK button must have been
        /// clicked by hand, since Enter doesn't count here. On success the live cfg is updated and
        /// earlier per-window approvals are dropped.
        /// </summary>
        private void SetAsk(string choice) {
            string why;
            Config current = Config.Load(out why);
            if (current != null && current.AskBeforeSending == choice) {
                Balloon(2500, "Show Me", choice == "never" ? "It's already off: it doesn't ask before sending pictures." : "That's already the setting (" + choice + ").", ToolTipIcon.None);
                return;
            }
            if (choice == "never") {
                if (!Config.PreviewUsed) {
                    Balloon(6000, "Show Me", "You can turn this off once you've used it: send one picture through \"Send this to Claude?\" first, so you know what you'd be skipping.", ToolTipIcon.Info);
                    return;
                }
                using (TurnOffForm form = new TurnOffForm()) {
                    DialogResult result = form.ShowDialog();
                    bool confirmed = result == DialogResult.OK && form.Excluded && ByHand(form, false);
                    if (!confirmed) {
                        Balloon(3000, "Show Me", "Left on: it'll keep showing you pictures before they go.", ToolTipIcon.None);
                        return;
                    }
                }
            }
            // Loads again so the save starts from the file's current contents. A null means the
            // settings can't be read, and why carries the reason shown in the balloon.
            Config saved = Config.Load(out why);
            if (saved == null || !Config.Save(saved, choice, out why)) {
                Balloon(5000, "Show Me", "Couldn't change it: " + why + ". Fix the settings file from the tray menu, Settings.", ToolTipIcon.Warning);
                return;
            }
            if (cfg != null) {
                cfg.AskBeforeSending = choice;
            }
            approved.Clear();
            Balloon(2500, "Show Me", choice == "never" ? "It won't ask before sending pictures." : "It'll show you each picture before it goes (" + choice + ").", ToolTipIcon.None);
        }

        /// <summary>
        /// An offer older than Handoff.Lifetime is ignored, and OnHotkey falls back to a typed
        /// goal.
        /// </summary>
        private bool SuggestionFresh() {
            return suggestion != null && DateTime.UtcNow - suggestedAt < Handoff.Lifetime;
        }

        /// <summary>
        /// The cursor counts as over a mark only while showing, with a non-empty box, the target in
        /// front and the window where the marks were placed. Because onMark remembers the previous
        /// tick, the sound plays once on entering, not every 40 ms.
        /// </summary>
        private void Hover() {
            Step current = overlay.Current;
            bool over = state == State.Showing && current != null && !current.Box.IsEmpty
                && current.Box.Contains(Cursor.Position)
                && Native.Front() == target && Native.Bounds(target) == stepBounds;
            if (over && !onMark && cfg != null && cfg.Sound) {
                Sound.OnMark(current.Permanent);
            }
            onMark = over;
        }

        /// <summary>
        /// The hotkey toggles. During Starting it cancels only chat picking or reading; the goal
        /// box is left alone. Any other running state is stopped. From Idle, the settings are
        /// reloaded, our own windows are ignored, and a fresh offer is used once: it is cleared
        /// whether it was used or not.
        /// </summary>
        private void OnHotkey() {
            if (state == State.Starting) {
                if (pickingChat || readingChat) {
                    bool sent = chatSent;
                    Stop();
                    Notice(sent ? "Stopped. The picture of that window had already gone to Claude; its answer was thrown away." : "Stopped. Nothing was sent.");
                }
                return;
            }
            if (state != State.Idle) {
                Stop();
                return;
            }
            string why;
            cfg = Config.Load(out why);
            if (cfg == null) {
                Notice("Show Me won't start: " + why + ". Fix it from the tray menu, Settings.");
                return;
            }
            IntPtr front = Native.Front();
            if (front == IntPtr.Zero || Ours(front)) {
                return;
            }
            state = State.Starting;
            generation++;
            overlay.Clear();
            PickUpSuggestion(false);
            string offer = SuggestionFresh() ? suggestion : null;
            string offerContext = offer != null ? suggestionContext : null;
            suggestion = null;
            suggestionContext = null;
            AskGoal(front, offer, offerContext, offer == null ? GoalSource.Typed : GoalSource.Offered);
        }

        /// <summary>
        /// The generation is saved before the modal box so a Stop or injected input that closes it
        /// makes the result be dropped. State goes back to Idle before the checks, so every refusal
        /// leaves the session idle; BeginGuiding sets Starting again. keysWhileAsking of zero means
        /// no real input arrived while the box was up.
        /// </summary>
        private void AskGoal(IntPtr front, string offer, string offerContext, GoalSource source) {
            int gen = generation;
            keysWhileAsking = 0;
            using (GoalForm form = new GoalForm(offer, offerContext, source)) {
                asking = form;
                DialogResult result = form.ShowDialog();
                bool excluded = form.Excluded;
                string text = form.Goal.Trim();
                string context = form.Context;
                asking = null;
                if (gen != generation) {
                    return;
                }
                // Retry means the person chose to read the goal from a chat; that needs a hand
                // click on the chat button's screen rectangle.
                if (excluded && result == DialogResult.Retry && ByHand(form, form.ChatScreenRect, false)) {
                    PickChat(front);
                    return;
                }
                state = State.Idle;
                if (!excluded) {
                    Notice("Show Me won't start: Windows wouldn't hide the goal box from screen capture.");
                    return;
                }
                if (result != DialogResult.OK || text.Length == 0) {
                    return;
                }
                if (keysWhileAsking == 0 || !ByHand(form, true)) {
                    Notice("Show Me didn't start: the goal wasn't confirmed with your own Enter or click.");
                    return;
                }
                goal = text;
                background = context;
            }
            BeginGuiding(front);
        }

        /// <summary>
        /// Shows the instruction and starts a 60 s timeout. The timeout stops only if this pick is
        /// still current: a pick, a Stop or any later step bumps the generation first.
        /// </summary>
        private void PickChat(IntPtr front) {
            chatFor = front;
            chatForKey = WindowKey(front);
            chatSent = false;
            pickingChat = true;
            int gen = ++generation;
            overlay.Show(new Step { Say = "Click the conversation (or page) that says what you're trying to do: on its text, not the box you type in. Ctrl+Alt+G cancels.", Sure = "unsure" }, "reading a chat");
            Timer t = new Timer { Interval = 60000 };
            t.Tick += (s, e) => {
                t.Stop();
                t.Dispose();
                if (gen == generation && pickingChat) {
                    Stop();
                    Notice("Stopped waiting for you to pick a chat.");
                }
            };
            t.Start();
        }

        /// <summary>
        /// The 500 ms wait lets the click bring the picked window to the front. If another window
        /// or one of ours is in front, picking resumes.
        /// </summary>
        private void ChatPicked(IntPtr chat) {
            pickingChat = false;
            readingChat = true;
            int gen = ++generation;
            overlay.Show(null, "reading that window…");
            Timer t = new Timer { Interval = 500 };
            t.Tick += (s, e) => {
                t.Stop();
                t.Dispose();
                if (gen != generation) {
                    return;
                }
                if (Native.Front() != chat || Ours(chat)) {
                    readingChat = false;
                    pickingChat = true;
                    overlay.Show(new Step { Say = "Now click on the conversation's text itself. Ctrl+Alt+G cancels.", Sure = "unsure" }, "reading a chat");
                    return;
                }
                // This capture leaves out controls, and the preview is always shown, whatever the
                // ask setting is.
                CaptureWindow(chat, false, (shot, refusal) => {
                    if (shot == null) {
                        ChatFailed("I couldn't look at that window: " + refusal + ". Nothing was sent");
                        return;
                    }
                    string request = Claude.ChatRequest(shot);
                    string why;
                    if (!ShowPreview(shot, request, out why)) {
                        shot.Dispose();
                        if (why != null) {
                            ChatFailed(why);
                        }
                        return;
                    }
                    // ShowPreview left the state at Confirming, so it is set back to Starting for
                    // the read.
                    state = State.Starting;
                    chatSent = true;
                    int callGen = ++generation;
                    int epoch = Claude.Epoch;
                    overlay.Show(null, "reading that window…");
                    Config c = cfg;
                    Thread reader = new Thread(() => {
                        string readBackground, err;
                        string read = Claude.ReadGoal(c, shot, request, epoch, out readBackground, out err);
                        // The copy for "what Claude saw" is made only when the read succeeded,
                        // before the shot is disposed. It is kept even if the answer turns out
                        // stale, since the picture did go.
                        Bitmap went = read != null ? new Bitmap(shot.Image) : null;
                        string wentApp = shot.App;
                        shot.Dispose();
                        try {
                            // BeginInvoke throws InvalidOperationException once the overlay's
                            // handle is gone; the reply is then dropped.
                            overlay.BeginInvoke((Action)(() => {
                                if (went != null) {
                                    KeepSent(went, request, wentApp);
                                }
                                if (callGen != generation) {
                                    return;
                                }
                                readingChat = false;
                                if (read == null) {
                                    ChatFailed("I couldn't read it (" + err + ")");
                                    return;
                                }
                                // The answer is in use, so a later cancel no longer reports a sent
                                // picture.
                                chatSent = false;
                                if (!Config.MarkPreviewUsed()) {
                                    Balloon(5000, "Show Me", "Couldn't record that you've used the preview (its folder in %LOCALAPPDATA%\\GuideMe isn't writable).", ToolTipIcon.Warning);
                                }
                                overlay.Clear();
                                // The key includes the process id and start time, so a handle now
                                // owned by another process or a relaunch counts as gone.
                                if (!Native.IsWindow(chatFor) || WindowKey(chatFor) != chatForKey) {
                                    state = State.Idle;
                                    Notice("The window you started in is gone. Press Ctrl+Alt+G in the one you want help with.");
                                    return;
                                }
                                Native.SetForegroundWindow(chatFor);
                                // An empty read still reopens the goal box, with NothingInChat and
                                // no offer.
                                AskGoal(chatFor, read.Length > 0 ? read : null, read.Length > 0 ? readBackground : null,
                                    read.Length > 0 ? GoalSource.FromChat : GoalSource.NothingInChat);
                            }));
                        } catch (InvalidOperationException) {
                        }
                    }) { IsBackground = true };
                    reader.Start();
                });
            };
            t.Start();
        }

        /// <summary>
        /// Bumping the generation drops any capture or read still in flight for the chat.
        /// </summary>
        private void ChatFailed(string why) {
            pickingChat = readingChat = chatSent = false;
            generation++;
            state = State.Idle;
            Notice(Cap(why) + ".");
        }

        /// <summary>
        /// Resets everything tied to the previous session. It brings the target forward and waits
        /// 400 ms for it to come up before the first look. The timer does nothing if a Stop or
        /// another start happened in between.
        /// </summary>
        private void BeginGuiding(IntPtr front) {
            target = front;
            approved.Clear();
            history.Clear();
            steps = 0;
            lastSignature = null;
            staleRetries = 0;
            state = State.Starting;
            int gen = ++generation;
            Native.SetForegroundWindow(target);
            Timer t = new Timer { Interval = 400 };
            t.Tick += (s, e) => {
                t.Stop();
                t.Dispose();
                if (gen == generation && state == State.Starting) {
                    Look();
                }
            };
            t.Start();
        }

        /// <summary>
        /// Only acts while showing or paused. It retargets to the window now in front unless that
        /// is ours, so the person can switch apps and ask again there.
        /// </summary>
        private void OnLookAgain() {
            if (state != State.Showing && state != State.Paused) {
                return;
            }
            IntPtr front = Native.Front();
            if (front != IntPtr.Zero && !Ours(front)) {
                target = front;
            }
            Look();
        }

        /// <summary>
        /// The generation is bumped first so every pending callback is dropped. Closing the open
        /// dialogs makes their ShowDialog calls return, and their callers then see the changed
        /// generation.
        /// </summary>
        private void Stop() {
            generation++;
            Claude.CancelAll();
            settle.Stop();
            watch.Stop();
            if (asking != null) {
                try {
                    asking.DialogResult = DialogResult.Cancel;
                    asking.Close();
                } catch (Exception) {
                }
            }
            CloseConfirming();
            pickingChat = readingChat = chatSent = false;
            state = State.Idle;
            overlay.Clear();
        }

        /// <summary>
        /// Takes ownership of copy and disposes the picture it replaces. The time is local because
        /// it is only shown to the person.
        /// </summary>
        private void KeepSent(Bitmap copy, string request, string app) {
            if (lastSent != null) {
                lastSent.Dispose();
            }
            lastSent = copy;
            lastSentRequest = request;
            lastSentApp = app;
            lastSentAt = DateTime.Now;
        }

        private void Notify(string text, ToolTipIcon icon) {
            Balloon(5000, "Show Me", text, icon);
        }

        private void Balloon(int ms, string title, string text, ToolTipIcon icon) {
            tray.BalloonTipTitle = title;
            tray.BalloonTipText = text;
            tray.BalloonTipIcon = icon;
            tray.ShowBalloonTip(ms);
        }

        private static bool Ours(IntPtr hwnd) {
            return hwnd != IntPtr.Zero && Native.ProcessId(hwnd) == OwnPid;
        }

        /// <summary>
        /// The view gets a copy that is disposed when it closes, so lastSent stays owned by
        /// KeepSent.
        /// </summary>
        private void ShowSaw() {
            if (lastSent == null) {
                Notify("Nothing has gone to Claude yet.", ToolTipIcon.None);
                return;
            }
            using (Bitmap copy = new Bitmap(lastSent))
            using (PictureView view = new PictureView(copy, lastSentRequest,
                "What Claude saw" + (string.IsNullOrEmpty(lastSentApp) ? "" : ": " + lastSentApp) + ", " + lastSentAt.ToString("h:mm tt"))) {
                view.ShowDialog();
            }
        }

        /// <summary>
        /// Cancelling ends the modal preview; ShowPreview then returns false because the caller has
        /// already bumped the generation. Errors from a dialog that is already closing are ignored.
        /// </summary>
        private void CloseConfirming() {
            if (confirming != null) {
                try {
                    confirming.DialogResult = DialogResult.Cancel;
                    confirming.Close();
                } catch (Exception) {
                }
            }
        }

        private bool ByHand(PrivateDialog box, bool enterCounts) {
            return ByHand(box, box.OkScreenRect, enterCounts);
        }

        /// <summary>
        /// An Enter counts only if pressed after the box appeared and within 1.5 s of now. A click
        /// counts only if the left press came after the box appeared, on the box's window and
        /// inside the button, and the release also fell inside the button, no earlier than the
        /// press, within 1.5 s. Example: shown at 0 s, press at 2.0 s and release at 2.1 s both
        /// inside OK, checked at 2.3 s, gives true. A release outside the button gives false. The
        /// timestamps come only from the RealClick and RealKeyDown handlers.
        /// </summary>
        private bool ByHand(PrivateDialog box, Rectangle button, bool enterCounts) {
            DateTime now = DateTime.UtcNow;
            DateTime shownAt = box.ShownAt;
            bool byEnter = enterCounts && lastEnterAt > shownAt && (now - lastEnterAt).TotalSeconds < 1.5;
            bool byClick = leftDownAt > shownAt && leftDownWindow == box.WindowHandle
                && button.Contains(leftDownPoint) && leftUpAt >= leftDownAt
                && button.Contains(leftUpPoint) && (now - leftUpAt).TotalSeconds < 1.5;
            return byEnter || byClick;
        }

        /// <summary>
        /// Flips whether recordings can see the marks. When turning it off fails, the warning says
        /// demo mode is still on.
        /// </summary>
        private void OnDemo() {
            bool on = !overlay.Recordable;
            if (!overlay.SetRecordable(on)) {
                Balloon(4000, "Show Me", on ? "Couldn't turn demo mode on." : "Couldn't hide the marks again: demo mode is still ON. Quit Show Me from the tray to be sure.", ToolTipIcon.Warning);
                return;
            }
            Balloon(2500, "Show Me", on ? "Demo mode on: recordings can see the marks. Use made-up details." : "Demo mode off: the marks are hidden from recordings again.", ToolTipIcon.None);
        }

        /// <summary>
        /// What happens depends on the state. A pause that waited for the window becomes a full
        /// pause, so watch ticks no longer resume on their own. Starting is abandoned, including
        /// the goal box and any chat read. An open preview is closed, failing a chat read or
        /// pausing a look. Looking or Showing are cancelled and paused. Idle and other pauses
        /// ignore it.
        /// </summary>
        private void OnInjected() {
            if (state == State.Paused && pausedForFront) {
                Pause("that input came from a program, not you");
                return;
            }
            if (state == State.Starting) {
                generation++;
                if (asking != null) {
                    try {
                        asking.DialogResult = DialogResult.Cancel;
                        asking.Close();
                    } catch (Exception) {
                    }
                }
                pickingChat = readingChat = false;
                Claude.CancelAll();
                state = State.Idle;
                Notice("Something other than your hands sent input while Show Me was starting, so it didn't start.");
                return;
            }
            if (state == State.Confirming) {
                generation++;
                CloseConfirming();
                if (readingChat) {
                    ChatFailed("a program sent input while I was asking you, so nothing was sent");
                    return;
                }
                Pause("a program sent input while I was asking you, so nothing was sent");
                return;
            }
            if (state != State.Showing && state != State.Looking) {
                return;
            }
            generation++;
            Claude.CancelAll();
            settle.Stop();
            watch.Stop();
            state = State.Paused;
            pausedForFront = false;
            overlay.Show(new Step { Say = "Paused: that input came from a program, not you. Ctrl+Alt+Space when it's you.", Sure = "unsure" }, "paused");
        }

        /// <summary>
        /// While starting, inputs are only counted for AskGoal. A look in flight is abandoned
        /// because the person is acting and the screen will change. It then falls through to
        /// Showing, where settle restarts, so the next look waits 900 ms after the last input.
        /// </summary>
        private void OnRealInput() {
            lastRealInput = DateTime.UtcNow;
            if (state == State.Starting) {
                keysWhileAsking++;
                return;
            }
            if (state == State.Looking) {
                generation++;
                Claude.CancelAll();
                state = State.Showing;
                overlay.Show(null, "waiting for the screen to settle");
            }
            if (state == State.Showing) {
                settle.Stop();
                settle.Start();
            }
        }

        private void Capture(bool withControls, Action<Shot, string> then) {
            CaptureWindow(target, withControls, then);
        }

        /// <summary>
        /// In demo mode the visible overlay would appear in the picture, so it is hidden first,
        /// with a 60 ms pause before capturing. The capture runs off the UI thread; a thrown
        /// exception becomes the refusal text. The result comes back on the UI thread, where the
        /// overlay is unhidden before the generation check. A stale shot is disposed instead of
        /// being passed on.
        /// </summary>
        private void CaptureWindow(IntPtr hwnd, bool withControls, Action<Shot, string> then) {
            int gen = generation;
            Config c = cfg;
            bool hid = overlay.Recordable && overlay.Visible;
            if (hid) {
                overlay.SetHidden(true);
            }
            Thread capturing = new Thread(() => {
                if (hid) {
                    Thread.Sleep(60);
                }
                Shot shot = null;
                string why = null;
                try {
                    shot = Shot.Take(hwnd, c, withControls, out why);
                } catch (Exception e) {
                    why = "the capture failed (" + e.Message + ")";
                }
                try {
                    overlay.BeginInvoke((Action)(() => {
                        if (hid) {
                            overlay.SetHidden(false);
                        }
                        if (gen != generation) {
                            if (shot != null) {
                                shot.Dispose();
                            }
                            return;
                        }
                        then(shot, why);
                    }));
                } catch (InvalidOperationException) {
                    if (shot != null) {
                        shot.Dispose();
                    }
                }
            }) { IsBackground = true };
            capturing.SetApartmentState(ApartmentState.MTA);
            capturing.Start();
        }

        /// <summary>
        /// A minimised target counts as not in front. The reason text is shown to the person by
        /// PauseForFront.
        /// </summary>
        private bool TargetInFront(out string why) {
            why = null;
            if (target == IntPtr.Zero || !Native.IsWindow(target)) {
                why = "the window I was guiding is gone";
                return false;
            }
            if (Native.Front() != target || Native.IsIconic(target)) {
                why = "you're in a different window. Click back into \"" + Short(Native.Title(target)) + "\", or click the window you want help with and I'll follow";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Titles are cut to 40 characters plus an ellipsis: a 55-character title keeps its first
        /// 40.
        /// </summary>
        private static string Short(string s) {
            if (s.Length <= 40) {
                return s;
            }
            return s.Substring(0, 40) + "…";
        }

        /// <summary>
        /// Runs every 500 ms. While paused for the window, it resumes when the target is back in
        /// front. It also follows a window the person clicked within the last 1.5 s that is now in
        /// front; lastClickWindow is cleared so that click isn't followed twice. While showing, it
        /// pauses when the target leaves and takes the marks down when the window moved. It then
        /// checks that the control under the mark is still the one recorded.
        /// </summary>
        private void WatchStep() {
            if (state == State.Paused && pausedForFront) {
                IntPtr front = Native.Front();
                if (front == target) {
                    Look();
                    return;
                }
                if (front != IntPtr.Zero && !Ours(front) && front == lastClickWindow) {
                    if ((DateTime.UtcNow - lastClickAt).TotalSeconds < 1.5) {
                        target = front;
                        lastClickWindow = IntPtr.Zero;
                        history.Add("(the person moved to another window)");
                        Look();
                    }
                }
                return;
            }
            if (state != State.Showing || overlay.Current == null) {
                return;
            }
            string why;
            if (!TargetInFront(out why)) {
                // Bumping first drops any control probe still in flight.
                generation++;
                PauseForFront(why);
                return;
            }
            if (Native.Bounds(target) != stepBounds) {
                TakeDown("the window moved, looking again");
                return;
            }
            // markedControl stays null until Answered's probe reports back, so no comparison is
            // made before then.
            if (checkingMark || overlay.Current.Box.IsEmpty || markedControl == null) {
                return;
            }
            checkingMark = true;
            int gen = generation;
            Rectangle box = overlay.Current.Box;
            // The probe point is the box centre: a box at (100, 200) sized 40×20 gives (120, 210).
            Point centre = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
            ThreadPool.QueueUserWorkItem(unused => {
                string now = Privacy.ControlAt(centre);
                try {
                    overlay.BeginInvoke((Action)(() => {
                        checkingMark = false;
                        if (gen == generation && state == State.Showing && overlay.Current != null && now != markedControl) {
                            TakeDown("what I pointed at changed, looking again");
                        }
                    }));
                } catch (InvalidOperationException) {
                }
            });
        }

        /// <summary>
        /// The marks come down, and the bumped generation drops any probe. The restarted settle
        /// timer calls LookIfChanged 900 ms later, since the state stays Showing.
        /// </summary>
        private void TakeDown(string status) {
            generation++;
            overlay.Show(null, status);
            settle.Stop();
            settle.Start();
        }

        /// <summary>
        /// A cheaper capture without controls. If marks are still up and the picture differs from
        /// the last step's signature by under 0.004, nothing is sent. If the marks were taken down,
        /// it always looks again.
        /// </summary>
        private void LookIfChanged() {
            string why;
            if (!TargetInFront(out why)) {
                PauseForFront(why);
                return;
            }
            bool marked = overlay.Current != null;
            Capture(false, (shot, refusal) => {
                if (shot == null) {
                    Refused(refusal);
                    return;
                }
                bool unchanged = marked && overlay.Current != null && lastSignature != null
                    && Shot.Change(shot.Signature, lastSignature) < 0.004;
                shot.Dispose();
                if (!unchanged) {
                    Look();
                }
            });
        }

        /// <summary>
        /// A full look with controls. Setting Looking and bumping the generation drops any older
        /// capture or answer still pending.
        /// </summary>
        private void Look() {
            settle.Stop();
            watch.Stop();
            string why;
            if (!TargetInFront(out why)) {
                PauseForFront(why);
                return;
            }
            state = State.Looking;
            generation++;
            overlay.Show(null, "looking…");
            Capture(true, (shot, refusal) => {
                if (shot == null) {
                    Refused(refusal);
                    return;
                }
                Ask(shot);
            });
        }

        /// <summary>
        /// "every time" always asks and "never" never does. Any other setting asks once per window
        /// key until approved.
        /// </summary>
        private bool NeedsYourOk() {
            if (cfg.AskBeforeSending == "every time") {
                return true;
            }
            if (cfg.AskBeforeSending == "never") {
                return false;
            }
            return !approved.Contains(WindowKey(target));
        }

        /// <summary>
        /// sendingApproved is reset here, so youSawIt reflects only this picture's preview. On
        /// refusal, YourOk has already disposed the shot. The preview left the state at Confirming,
        /// so Looking is set again and the generation is bumped once more before the call. A thrown
        /// exception becomes an error step, so Answered always runs.
        /// </summary>
        private void Ask(Shot shot) {
            string request = Claude.Request(shot, goal, background, history);
            sendingApproved = false;
            if (NeedsYourOk() && !YourOk(shot, request)) {
                return;
            }
            state = State.Looking;
            int gen = ++generation;
            int epoch = Claude.Epoch;
            bool youSawIt = sendingApproved;
            overlay.Show(null, "looking…");
            Config c = cfg;
            Thread asker = new Thread(() => {
                Step step;
                try {
                    step = Claude.Next(c, shot, request, epoch);
                } catch (Exception e) {
                    step = new Step { Error = "Couldn't reach Claude: " + e.Message };
                }
                try {
                    overlay.BeginInvoke((Action)(() => Answered(gen, shot, step, request, youSawIt)));
                } catch (InvalidOperationException) {
                    shot.Dispose();
                }
            }) { IsBackground = true };
            asker.Start();
        }

        /// <summary>
        /// The picture is kept whenever Claude answered, even if the answer is stale, because it
        /// was sent. The balloon appears only when the person didn't preview it and the answer is
        /// current.
        /// </summary>
        private void Answered(int gen, Shot shot, Step step, string request, bool youSawIt) {
            if (step.Error == null) {
                KeepSent(new Bitmap(shot.Image), request, shot.App);
                if (!youSawIt && gen == generation) {
                    Notify(SawNote + (string.IsNullOrEmpty(shot.App) ? "the window" : shot.App) + ". Click to see the picture it got.", ToolTipIcon.None);
                }
            }
            if (gen != generation || state != State.Looking) {
                shot.Dispose();
                return;
            }
            if (step.Error != null) {
                sendingApproved = false;
                shot.Dispose();
                Pause(step.Error);
                return;
            }
            if (sendingApproved) {
                sendingApproved = false;
                if (!Config.MarkPreviewUsed()) {
                    Balloon(5000, "Show Me", "Couldn't record that you've used the preview, so it can't be turned off yet (its folder in %LOCALAPPDATA%\\GuideMe isn't writable).", ToolTipIcon.Warning);
                }
            }
            string why;
            // When the window is in front but moved or resized since the shot, why stays null and
            // the code looks again rather than pausing.
            if (!TargetInFront(out why) || Native.Bounds(target) != shot.Window) {
                shot.Dispose();
                if (why != null) {
                    PauseForFront(why);
                    return;
                }
                Look();
                return;
            }
            // its picture isn't needed past here (only its signature, controls and place are compared),
            // and a capture made stale by a newer look never calls back
            shot.Dispose();
            // A second capture confirms the screen still matches what Claude answered about. The
            // change must be under 0.02, with the same controls in the same order and the same
            // window rectangle.
            Capture(true, (now, refusal) => {
                try {
                    if (now == null) {
                        Refused(refusal);
                        return;
                    }
                    bool same = Shot.Change(now.Signature, shot.Signature) < 0.02 && SameControls(now, shot) && now.Window == shot.Window;
                    if (!same) {
                        // Asking with the new shot hands it over, so now is nulled to keep the
                        // finally block from disposing it.
                        if (staleRetries++ < 2) {
                            Ask(now);
                            now = null;
                            return;
                        }
                        state = State.Showing;
                        overlay.Show(null, "the screen keeps changing: press Ctrl+Alt+Space when it's still");
                        return;
                    }
                    staleRetries = 0;
                    lastSignature = shot.Signature;
                    history.Add(step.Say);
                    steps++;
                    stepBounds = shot.Window;
                    // A finished goal leaves the final step up and clears it after 8 s, unless
                    // anything else bumped the generation or started since.
                    if (step.Done) {
                        state = State.Idle;
                        overlay.Show(step, "done");
                        Timer t = new Timer { Interval = 8000 };
                        int doneGen = generation;
                        t.Tick += (s, e) => {
                            t.Stop();
                            t.Dispose();
                            if (state == State.Idle && generation == doneGen) {
                                overlay.Clear();
                            }
                        };
                        t.Start();
                        return;
                    }
                    state = State.Showing;
                    markedControl = null;
                    overlay.Show(step, "step " + steps);
                    // The control under the mark is recorded off the UI thread. It is stored only
                    // if no newer step replaced this one, so WatchStep compares against the right
                    // mark.
                    if (!step.Box.IsEmpty) {
                        int markGen = generation;
                        Point centre = new Point(step.Box.X + step.Box.Width / 2, step.Box.Y + step.Box.Height / 2);
                        ThreadPool.QueueUserWorkItem(unused => {
                            string what = Privacy.ControlAt(centre);
                            try {
                                overlay.BeginInvoke((Action)(() => {
                                    if (markGen == generation) {
                                        markedControl = what;
                                    }
                                }));
                            } catch (InvalidOperationException) {
                            }
                        });
                    }
                    watch.Start();
                } finally {
                    if (now != null) {
                        now.Dispose();
                    }
                    shot.Dispose();
                }
            });
        }

        /// <summary>
        /// On approval the window key is remembered and the target is refocused, since the dialog
        /// took focus. On refusal the shot is disposed and the session pauses with the reason. A
        /// null reason means the preview was cancelled from outside, which has already been
        /// handled.
        /// </summary>
        private bool YourOk(Shot shot, string request) {
            settle.Stop();
            watch.Stop();
            string why;
            if (!ShowPreview(shot, request, out why)) {
                shot.Dispose();
                if (why != null) {
                    Pause(why);
                }
                return false;
            }
            approved.Add(WindowKey(target));
            sendingApproved = true;
            Native.SetForegroundWindow(target);
            return true;
        }

        /// <summary>
        /// The generation is bumped before the modal preview, so a Stop or injected input that
        /// closes it makes this return false with why null. Otherwise the reasons are checked in
        /// order: exclusion from capture, a choice other than OK, and then a confirmation not made
        /// by hand.
        /// </summary>
        private bool ShowPreview(Shot shot, string request, out string why) {
            why = null;
            state = State.Confirming;
            int gen = ++generation;
            overlay.Show(null, "waiting for your OK to send");
            DialogResult result;
            bool excluded;
            PrivateDialog box;
            using (SendForm form = new SendForm(shot.Image, request, shot.App)) {
                confirming = form;
                result = form.ShowDialog();
                excluded = form.Excluded;
                box = form;
                confirming = null;
            }
            if (gen != generation) {
                return false;
            }
            if (!excluded) {
                why = "Windows wouldn't hide that preview from screen capture, so nothing was sent";
            } else if (result != DialogResult.OK) {
                why = "you chose not to send that picture";
            } else if (!ByHand(box, true)) {
                why = "sending wasn't confirmed with your own Enter or click, so nothing was sent";
            }
            return why == null;
        }

        /// <summary>
        /// The handle, process id and process start ticks are joined, so a reused handle or process
        /// id gives a different key. The start time becomes "?" when the process can't be read.
        /// </summary>
        private static string WindowKey(IntPtr hwnd) {
            int pid = Native.ProcessId(hwnd);
            string started = "?";
            try {
                using (Process p = Process.GetProcessById(pid)) {
                    started = p.StartTime.Ticks.ToString();
                }
            } catch (Exception) {
            }
            return hwnd.ToInt64() + ":" + pid + ":" + started;
        }

        /// <summary>
        /// The controls are compared in order, so the same entries in a different order count as
        /// different.
        /// </summary>
        private static bool SameControls(Shot a, Shot b) {
            if (a.Controls.Count != b.Controls.Count) {
                return false;
            }
            for (int i = 0; i < a.Controls.Count; i++) {
                if (a.Controls[i].Key != b.Controls[i].Key || a.Controls[i].Value != b.Controls[i].Value) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// When a capture is refused because the target left the front, the session waits for the
        /// window instead of needing the look-again key.
        /// </summary>
        private void Refused(string why) {
            string notInFront;
            if (!TargetInFront(out notInFront)) {
                PauseForFront(notInFront);
                return;
            }
            Pause(why);
        }

        /// <summary>
        /// A full pause: both timers stop, and only the look-again key resumes.
        /// </summary>
        private void Pause(string why) {
            settle.Stop();
            watch.Stop();
            pausedForFront = false;
            state = State.Paused;
            overlay.Show(new Step { Say = "Not looking: " + why + ". Ctrl+Alt+Space to try again.", Sure = "unsure" }, "paused");
        }

        /// <summary>
        /// The watch timer keeps running so WatchStep can resume when the window returns or follow
        /// a click.
        /// </summary>
        private void PauseForFront(string why) {
            settle.Stop();
            state = State.Paused;
            pausedForFront = true;
            overlay.Show(new Step { Say = Cap(why) + ".", Sure = "unsure" }, "waiting for you");
            watch.Start();
        }

        /// <summary>
        /// Upper-cases the first character; an empty string comes back unchanged.
        /// </summary>
        private static string Cap(string s) {
            if (s.Length != 0) {
                return char.ToUpper(s[0]) + s.Substring(1);
            }
            return s;
        }

        /// <summary>
        /// Bumping the generation also abandons any work in flight. The message is cleared after 7
        /// s only if nothing newer happened and the session is still idle.
        /// </summary>
        private void Notice(string text) {
            int gen = ++generation;
            overlay.Show(new Step { Say = text, Sure = "unsure" }, "");
            Timer t = new Timer { Interval = 7000 };
            t.Tick += (s, e) => {
                t.Stop();
                t.Dispose();
                if (generation == gen && state == State.Idle) {
                    overlay.Clear();
                }
            };
            t.Start();
        }

        /// <summary>
        /// The watcher and hover timer stop first, and Claude calls are cancelled. The tray icon is
        /// hidden before disposal. The overlay goes last; background callbacks that find it gone
        /// hit the caught InvalidOperationException.
        /// </summary>
        public void Dispose() {
            handoffWatch.Dispose();
            hover.Dispose();
            Claude.CancelAll();
            inputs.Dispose();
            tray.Visible = false;
            tray.Dispose();
            overlay.Dispose();
        }
    }
}
