using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShowMe
{
    /// <summary>Where the goal in the goal box came from.</summary>
    enum GoalSource { Typed, Offered, FromChat, NothingInChat }

    /// <summary>
    /// A dialog the person answers by hand: kept out of screen capture, and
    /// remembering when it was shown and where its buttons were, so the guide can
    /// tell the person's own Enter or click from anything else.
    /// </summary>
    class PrivateDialog : Form
    {
        public const uint ExcludeFromCapture = 0x11;      // WDA_EXCLUDEFROMCAPTURE

        protected readonly Button Ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        protected readonly Button Cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

        public bool Excluded { get; private set; }
        public DateTime ShownAt { get; private set; }
        public IntPtr WindowHandle { get; private set; }
        public Rectangle OkScreenRect { get; private set; }

        protected PrivateDialog(string title, Size size)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            Font = Theme.UI(10, 1, false);
            ClientSize = size;
            Ok.Bounds = new Rectangle(size.Width - 256, size.Height - 46, 120, 30);
            Cancel.Bounds = new Rectangle(size.Width - 128, size.Height - 46, 112, 30);
            Controls.Add(Ok);
            Controls.Add(Cancel);
            AcceptButton = Ok;
            CancelButton = Cancel;
        }

        // laid out at 96 dpi, scaled to the screen's
        protected void Scaled()
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Excluded = Native.SetWindowDisplayAffinity(Handle, ExcludeFromCapture);
        }

        protected override void OnShown(EventArgs e)
        {
            ShownAt = DateTime.UtcNow;
            Remember();
            base.OnShown(e);
            Activate();
        }

        // the click that closes it lands here before it goes away
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Remember();
            base.OnFormClosing(e);
        }

        protected virtual void Remember()
        {
            WindowHandle = Handle;
            OkScreenRect = Ok.RectangleToScreen(Ok.ClientRectangle);
        }
    }

    /// <summary>
    /// Asks for the goal: typed, or offered (from a handoff or a chat) for the person
    /// to check. A second button, "read it from a chat", closes with Retry.
    /// </summary>
    sealed class GoalForm : PrivateDialog
    {
        readonly TextBox goal;
        readonly Button chat;
        readonly string context;

        public string Goal { get { return goal.Text; } }
        public string Context { get { return context; } }
        public Rectangle ChatScreenRect { get; private set; }

        public GoalForm(string offer, string offerContext, GoalSource source)
            : base("Show Me: what do you want to do?", new Size(480, string.IsNullOrEmpty(offerContext) ? 150 : 282))
        {
            context = string.IsNullOrEmpty(offerContext) ? null : offerContext;
            Controls.Add(new Label { Bounds = new Rectangle(16, 12, 448, 42), Text = Prompt(source) });
            goal = new TextBox { Bounds = new Rectangle(16, 58, 448, 26), Text = offer ?? "" };
            Controls.Add(goal);
            if (context != null)
            {
                Controls.Add(new Label { Bounds = new Rectangle(16, 94, 448, 20), Text = "What Claude knows about it (read it before you start):" });
                Controls.Add(new TextBox
                {
                    Bounds = new Rectangle(16, 116, 448, 104), Text = context,
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical
                });
            }
            chat = new Button
            {
                Text = "Read it from a chat…", DialogResult = DialogResult.Retry,
                Bounds = new Rectangle(16, ClientSize.Height - 46, 190, 30)
            };
            Controls.Add(chat);
            Ok.Text = "Start";
            ActiveControl = goal;
            Scaled();
        }

        static string Prompt(GoalSource source)
        {
            switch (source)
            {
                case GoalSource.Offered: return "Claude handed over this goal. Check it, change it if you like, and press Enter to start.";
                case GoalSource.FromChat: return "This is what the window you picked asks for. Check it and press Enter to start.";
                case GoalSource.NothingInChat: return "I couldn't find a task for this computer in that window. Type what you want to do.";
                default: return "What do you want to do in this window? Say it in your own words and press Enter.";
            }
        }

        protected override void Remember()
        {
            base.Remember();
            ChatScreenRect = chat.RectangleToScreen(chat.ClientRectangle);
        }
    }

    /// <summary>"Send this to Claude?": the exact picture and words that would go.</summary>
    sealed class SendForm : PrivateDialog
    {
        public SendForm(Bitmap picture, string request, string app)
            : base("Send this to Claude?", new Size(680, 600))
        {
            Controls.Add(new Label
            {
                Bounds = new Rectangle(16, 12, 648, 40),
                Text = "This picture of " + (string.IsNullOrEmpty(app) ? "the window" : app)
                    + " and the words under it go to Claude, exactly as shown. Nothing goes unless you say Send."
            });
            Controls.Add(Sheet.InPanel(picture, request, new Rectangle(16, 56, 648, 484)));
            Ok.Text = "Send";
            Cancel.Text = "Don't send";
            Scaled();
        }
    }

    /// <summary>Confirms that pictures may go without being shown first.</summary>
    sealed class TurnOffForm : PrivateDialog
    {
        public TurnOffForm()
            : base("Stop asking before sending?", new Size(460, 170))
        {
            Controls.Add(new Label
            {
                Bounds = new Rectangle(16, 12, 428, 100),
                Text = "From now on, Show Me sends a picture of the window you're in to Claude at every step "
                    + "without showing it to you first.\n\nYou can turn asking back on from the tray menu at any time."
            });
            Ok.Text = "Turn it off";
            Cancel.Text = "Keep asking";
            ActiveControl = Cancel;
            Scaled();
        }
    }

    /// <summary>What Claude last saw: the picture and the words that went with it.</summary>
    sealed class PictureView : Form
    {
        public bool Excluded { get; private set; }

        public PictureView(Bitmap picture, string request, string title)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterScreen;
            Font = Theme.UI(10, 1, false);
            ClientSize = new Size(680, 600);
            Controls.Add(Sheet.InPanel(picture, request, new Rectangle(16, 16, 648, 524)));
            var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(552, 554, 112, 30) };
            Controls.Add(close);
            CancelButton = close;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Excluded = Native.SetWindowDisplayAffinity(Handle, PrivateDialog.ExcludeFromCapture);
        }
    }

    /// <summary>
    /// A picture with words under it, both drawn: the words are in no control's text
    /// or accessible name, so no other program can read them out of the window.
    /// </summary>
    sealed class Sheet : Control
    {
        const int Pad = 8;
        readonly Bitmap picture;
        readonly string words;
        readonly Rectangle place;

        Sheet(Bitmap picture, string words, int width)
        {
            this.picture = picture;
            this.words = words ?? "";
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.Graphic;
            Font = new Font(FontFamily.GenericMonospace, 9f);
            double k = Math.Min(1.0, (double)(width - 2 * Pad) / Math.Max(1, picture.Width));
            place = new Rectangle(Pad, Pad, (int)(picture.Width * k), (int)(picture.Height * k));
            Size text = TextRenderer.MeasureText(this.words, Font, new Size(width - 2 * Pad, 0), TextFormatFlags.WordBreak);
            Size = new Size(width, place.Bottom + Pad + text.Height + Pad);
        }

        public static Panel InPanel(Bitmap picture, string words, Rectangle bounds)
        {
            var panel = new Panel { Bounds = bounds, AutoScroll = true, BorderStyle = BorderStyle.FixedSingle };
            panel.Controls.Add(new Sheet(picture, words, bounds.Width - SystemInformation.VerticalScrollBarWidth - 4));
            return panel;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            e.Graphics.DrawImage(picture, place);
            Theme.Frame(e.Graphics, Rectangle.Inflate(place, 1, 1), Theme.Edge);
            var text = new Rectangle(Pad, place.Bottom + Pad, Width - 2 * Pad, Height - place.Bottom - 2 * Pad);
            TextRenderer.DrawText(e.Graphics, words, Font, text, Theme.Ink, TextFormatFlags.WordBreak);
        }
    }
}
