using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ShowMe
{
    /// <summary>
    /// Everything the guide draws sits on this one window: the target box and the
    /// line to it, the card with the words, and the hint pill at the top of the
    /// working area.
    ///
    /// The alternative (a separate small window for each bit) just means they don't
    /// move together when something else happens.
    /// </summary>
    sealed class Overlay : Form
    {
        /// <summary>
        /// Can be disposed and replaced by Render whenever the virtual screen changes size, so a
        /// reference to it held elsewhere can go stale.
        /// </summary>
        Bitmap frame;               // the last frame shown on screen
        public Step Current;
        public string Status = "";
        bool hidden;                // on and off around a screenshot we take
        /// <summary>
        /// Visibility at the moment of hiding, so unhiding brings back only a guide that was
        /// actually showing.
        /// </summary>
        bool wasShown;
        /// <summary>
        /// Whether the last push into the layered window succeeded; Show() is called only when it
        /// did, so a window whose content never arrived is not put on screen.
        /// </summary>
        bool shownOk;

        const int WS_EX_TOPMOST = 0x00000008;
        const int WS_EX_TRANSPARENT = 0x00000020;
        const int WS_EX_TOOLWINDOW = 0x00000080;
        const int WS_EX_LAYERED = 0x00080000;
        const int WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>
        /// The affinity value that lets screen capture see the window again.
        /// </summary>
        const uint WDA_NONE = 0x00;

        /// <summary>
        /// Four bytes in the order the native call reads them, with no padding between.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        [DllImport("user32.dll")]
        static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dst, ref Native.POINT pos, ref SIZE size,
            IntPtr src, ref Native.POINT srcPos, int key, ref BLENDFUNCTION blend, int flags);

        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        // the width and height of something that isn't a position
        [StructLayout(LayoutKind.Sequential)] struct SIZE { public int cx, cy; }

        /// <summary>
        /// Returns the live bitmap, not a copy.
        /// </summary>
        public Bitmap Frame { get { return frame; } }

        /// <summary>
        /// The virtual screen can start at negative coordinates when a monitor sits left of or
        /// above the primary one, so every drawing position is shifted by Bounds.
        /// </summary>
        public Overlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = SystemInformation.VirtualScreen;
            Text = "";
            AccessibleRole = AccessibleRole.None;
        }

        /// <summary>
        /// Show() never takes focus from the app being guided; this matches WS_EX_NOACTIVATE in the
        /// window styles.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // topmost, layered, over the taskbar, out of Alt-Tab, never takes focus,
                // and transparent to every click: the guide points, it never presses.
                p.ExStyle |= WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_LAYERED
                    | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT;
                return p;
            }
        }

        public bool ExcludedFromCapture { get; private set; }

        /// <summary>
        /// Off by default, on while the people watching want to see the guide (the
        /// demo).
        /// </summary>
        public bool Recordable { get; private set; }

        /// <summary>
        /// The affinity call needs a handle, so it happens here. Render does nothing without a
        /// handle, so anything set before creation is drawn now.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ExcludedFromCapture = Native.SetWindowDisplayAffinity(Handle, PrivateDialog.ExcludeFromCapture);
            Render();
        }

        /// <summary>
        /// The same flag both ways. Shows and hides nothing about the guide, the
        /// controller owns that. Renders again afterwards so the pill shows the
        /// new state.
        /// </summary>
        public bool SetRecordable(bool on)
        {
            // The flags change only when the call succeeds, so after a failure they still describe
            // the window as it is. The pill is redrawn either way.
            bool ok = Native.SetWindowDisplayAffinity(Handle, on ? WDA_NONE : PrivateDialog.ExcludeFromCapture);
            if (ok) { Recordable = on; ExcludedFromCapture = !on; }
            Render();
            return ok;
        }

        /// <summary>
        /// Shows or hides the whole guide. Hidden while a screenshot is taken, shown
        /// again after, so the guide comes back by itself with nothing for anyone
        /// to do.
        /// </summary>
        public void SetHidden(bool hide)
        {
            // A repeated call with the same value does nothing, so a second hide can't overwrite
            // wasShown with false.
            if (hide == hidden) return;
            hidden = hide;
            if (hide)
            {
                wasShown = Visible;
                if (Visible) Hide();
            }
            else if (wasShown && (Current != null || Status.Length > 0))
            {
                Render();                       // pushes its content into the layered window
                // Only put back on screen if the fresh content reached the window.
                if (!Visible && shownOk) Show();
            }
        }

        /// <summary>
        /// Takes the guide off the screen while one thing is captured, and puts it
        /// back on after, but only while it is recordable and visible; otherwise
        /// capture already leaves it out.
        /// </summary>
        public T Without<T>(Func<T> capture)
        {
            // Not recordable means capture already leaves the window out, so there is nothing to
            // remove and no delay to pay.
            if (!Recordable || !Visible) return capture();
            SetHidden(true);
            Thread.Sleep(60);       // let the last frame out of the compositor first
            // The finally brings the guide back even when capture throws.
            try { return capture(); }
            finally { SetHidden(false); }
        }

        public void Show(Step step, string status)
        {
            Current = step;
            Status = status ?? "";
            // Read again on every step so a monitor added or moved since the last one is covered;
            // Render then resizes the frame to match.
            Bounds = SystemInformation.VirtualScreen;
            Render();
            if (!Visible && !hidden && shownOk) Show();
        }

        public void Clear()
        {
            Current = null;
            Status = "";
            // The empty frame is pushed before hiding, so the window never comes back showing the
            // old step.
            Render();
            Hide();
        }

        /// <summary>
        /// What is actually in the frame at a screen position, read from the frame
        /// that was drawn rather than from the screen.
        /// Empty where nothing was drawn.
        /// </summary>
        public Color DrawnAt(Point screen)
        {
            if (frame == null) return Color.Empty;
            // Screen to picture coordinates: with Bounds at (-1920, 0), screen point (100, 50) is
            // pixel (2020, 50).
            int x = screen.X - Bounds.X, y = screen.Y - Bounds.Y;
            if (x < 0 || y < 0 || x >= frame.Width || y >= frame.Height) return Color.Empty;
            return frame.GetPixel(x, y);
        }

        Point Local(Point screen)
        {
            return new Point(screen.X - Bounds.X, screen.Y - Bounds.Y);
        }

        /// <summary>
        /// Draws into a picture of the whole virtual screen and puts that picture on
        /// the window.
        /// </summary>
        void Render()
        {
            // No handle means no layered window to push into; OnHandleCreated renders again once
            // there is one.
            if (!IsHandleCreated) return;
            Size want = Bounds.Size;
            // The bitmap is reused while the size holds; at 1920x1080 and 4 bytes per pixel it is
            // about 8.3 MB.
            if (frame == null || frame.Size != want)
            {
                if (frame != null) frame.Dispose();
                frame = new Bitmap(want.Width, want.Height, PixelFormat.Format32bppArgb);
            }
            using (var g = Graphics.FromImage(frame))
            {
                // Every pixel not drawn on stays at alpha 0, which per-pixel alpha shows as
                // see-through.
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                Draw(g);
            }
            shownOk = Push();
            // A failed push hides the window rather than leaving the previous picture up.
            if (!shownOk && Visible) Hide();
        }

        /// <summary>
        /// Puts the picture on the window with its own alpha per pixel.
        /// </summary>
        bool Push()
        {
            // Everything taken here is given back in the finally, in reverse order. The bitmap is
            // selected out of the memory DC before it is deleted, because GDI won't delete a
            // bitmap that is still selected.
            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr mem = CreateCompatibleDC(screenDc);
            IntPtr hbm = IntPtr.Zero, old = IntPtr.Zero;
            try
            {
                hbm = frame.GetHbitmap(Color.FromArgb(0));
                old = SelectObject(mem, hbm);
                // The window is placed at the virtual screen origin and sized to the frame by this
                // same call.
                var at = new Native.POINT { X = Bounds.X, Y = Bounds.Y };
                var size = new SIZE { cx = frame.Width, cy = frame.Height };
                var src = new Native.POINT();
                // A constant alpha of 255 leaves each pixel's own alpha unscaled.
                var blend = new BLENDFUNCTION { BlendOp = 0 /*AC_SRC_OVER*/, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = 1 /*AC_SRC_ALPHA*/ };
                return UpdateLayeredWindow(Handle, screenDc, ref at, ref size, mem, ref src, 0, ref blend, 2);
            }
            finally
            {
                if (old != IntPtr.Zero) SelectObject(mem, old);
                if (hbm != IntPtr.Zero) DeleteObject(hbm);
                DeleteDC(mem);
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        void Draw(Graphics g)
        {
            Step s = Current;
            // Sizes below are written for k = 1 and multiplied by k.
            float k = Theme.Scale(Handle);
            if (s != null)
            {
                Rectangle box = Rectangle.Empty;
                if (!s.Box.IsEmpty)
                {
                    box = s.Box;
                    // Into picture coordinates, then 6 px out on each side so the frame sits
                    // around the control: a 100x30 box becomes 112x42.
                    box.Location = Local(box.Location);
                    box.Inflate(6, 6);
                    DrawTarget(g, box, BoxColor(s), s.Sure, k);
                }
                DrawCard(g, s, box, k);
            }
            if (Status.Length > 0) DrawStatus(g, k);
        }

        /// <summary>
        /// Danger colour for a step that can't be undone; a guess that isn't done
        /// yet gets the guess colour, everything else the calm one.
        /// </summary>
        static Color BoxColor(Step s)
        {
            // Permanent wins over everything, even a finished step.
            if (s.Permanent) return Theme.TargetDanger;
            // Exact, case-sensitive match; any other value, null included, counts as a guess.
            if (!s.Done && s.Sure != "sure") return Theme.CardGuess;
            return Theme.Target;
        }

        static Color CardColor(Step s)
        {
            if (s.Permanent) return Theme.CardDanger;
            if (!s.Done && s.Sure != "sure") return Theme.CardGuess;
            return Theme.CardSure;
        }

        static void DrawTarget(Graphics g, Rectangle b, Color col, string sure, float k)
        {
            var sm = g.SmoothingMode;
            // Straight frame lines without smoothing land on whole pixels; the old mode is put
            // back at the end.
            g.SmoothingMode = SmoothingMode.None;
            // At least 3 px: k = 1.25 gives round(3.75) = 4, and k = 2 gives 6.
            int t = Math.Max(3, (int)Math.Round(3 * k));
            var shade = Color.FromArgb(170, 16, 18, 18);
            // a dark edge around the light one: the same box has to be readable on a
            // light bit of screen and on a dark one without being told which it is.
            Theme.Frame(g, Rectangle.Inflate(b, 1, 1), shade);
            // Inset keeps the thickness inside b, so the pen doesn't cover the dark edge drawn one
            // pixel outside it.
            using (var pen = new Pen(col, t) { Alignment = PenAlignment.Inset })
            {
                // "think" is dashed, "unsure" dotted, and anything else solid; the dash lengths
                // are in multiples of the pen width.
                if (sure == "think") pen.DashPattern = new[] { 4f, 2f };
                if (sure == "unsure") pen.DashPattern = new[] { 1f, 1f };
                g.DrawRectangle(pen, b);
            }
            g.SmoothingMode = sm;
        }

        void DrawStatus(Graphics g, float k)
        {
            // the hint at the top of the working area, with the key that ends the guide on it
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            using (var label = Theme.UI(12.5f, k, false))
            using (var head = Theme.UI(12.5f, k, true))
            {
                const string title = "Show Me";
                string body = Status + (Recordable ? "  ·  DEMO: recordings can see this (Ctrl+Alt+R)" : "");
                const string hint = "Ctrl+Alt+G stops";
                // The same format is used to measure and to draw, so the measured widths match the
                // drawn text without the default padding.
                var f = StringFormat.GenericTypographic;
                float hw = g.MeasureString(title, head, 2000, f).Width;
                float bw = g.MeasureString(body, label, 2000, f).Width;
                float dw = g.MeasureString(hint, label, 2000, f).Width;
                int gap = (int)(10 * k), pad = (int)(6 * k), edge = (int)(10 * k), height = (int)(26 * k);
                // Edge, dot, 7k space, title, gap, body, gap, hint, edge; at k = 1 that is 10 + 6
                // + 7 + hw + 10 + bw + 10 + dw + 10.
                int w = (int)(edge + pad + 7 * k + hw + gap + bw + gap + dw + edge);
                // Centred on the cursor's monitor, 8k below the top of its working area, in
                // picture coordinates.
                var box = new Rectangle(area.X - Bounds.X + (area.Width - w) / 2, area.Y - Bounds.Y + (int)(8 * k), w, height);
                using (var b = new SolidBrush(Theme.Canvas)) g.FillRectangle(b, box);
                Theme.Frame(g, box, Theme.Edge);
                float x = box.X + edge, cy = box.Y + height / 2f;
                using (var d = new SolidBrush(Recordable ? Theme.Coral : Theme.Mint))
                    g.FillRectangle(d, x, (int)(cy - pad / 2f), pad, pad);
                x += pad + 7 * k;
                float ty = cy - head.GetHeight(g) / 2f;

                using (var b = new SolidBrush(Theme.Ink)) g.DrawString(title, head, b, x, ty, f);
                x += hw + gap;
                using (var b = new SolidBrush(Theme.Ink)) g.DrawString(body, label, b, x, ty, f);
                x += bw + gap;
                using (var b = new SolidBrush(Theme.Muted)) g.DrawString(hint, label, b, x, ty, f);
            }
        }

        /// <summary>
        /// The card, with the header and sentence as drawn text.
        /// </summary>
        void DrawCard(Graphics g, Step s, Rectangle target, float k)
        {
            // A finished step says "Done" whatever its certainty; an unfinished permanent step
            // replaces every other header.
            string head = s.Done ? "Done"
                : s.Sure == "sure" ? "Next"
                : s.Sure == "think" ? "I think it's this"
                : "Not sure: check this one";
            if (s.Permanent && !s.Done) head = "Can't be undone: be sure this is what you want";

            using (var headFont = Theme.UI(12, k, true))
            using (var labelFont = Theme.UI(14.5f, k, false))
            {
                int width = (int)(320 * k);
                int pad = (int)(12 * k);
                int stripe = Math.Max(2, (int)(3 * k));
                // At k = 1: 320 - 24 - 3 = 293 px for text.
                int textWidth = width - 2 * pad - stripe;
                SizeF say = g.MeasureString(s.Say ?? "", labelFont, textWidth);
                SizeF line = g.MeasureString(head, headFont, textWidth);
                // Header, body, a 3k space between them, and padding above and below.
                int height = (int)(line.Height + say.Height + 3 * k + 2 * pad);

                // the card stays beside the thing it is pointing at, without
                // covering it or running off screen.
                Rectangle area = target.IsEmpty
                    ? Screen.FromPoint(Cursor.Position).WorkingArea
                    : Screen.FromRectangle(new Rectangle(Point.Add(target.Location, new Size(Bounds.X, Bounds.Y)), target.Size)).WorkingArea;
                area.Offset(-Bounds.X, -Bounds.Y);   // back to picture coordinates
                int gap = (int)(28 * k);
                Rectangle card;
                if (target.IsEmpty)
                {
                    // With nothing to point at: centred across, top a third of the way down.
                    card = new Rectangle(area.X + (area.Width - width) / 2, area.Y + area.Height / 3, width, height);
                }
                else
                {
                    // Right of the target when the card fits before the right edge, otherwise
                    // left.
                    int x = target.Right + gap + width < area.Right ? target.Right + gap : target.X - gap - width;
                    int y = target.Y;
                    // Left runs off too: below when it fits, otherwise above, lined up with the
                    // target's left but kept inside the area.
                    if (x < area.X)
                    {
                        x = Math.Max(area.X, Math.Min(target.X, area.Right - width));
                        y = target.Bottom + gap + height < area.Bottom ? target.Bottom + gap : target.Y - gap - height;
                    }
                    // Clamped vertically; a card taller than the area keeps its top edge visible.
                    card = new Rectangle(x, Math.Max(area.Y, Math.Min(y, area.Bottom - height)), width, height);
                }

                // the line back to what it is talking about, edge of the card to edge of the target
                if (!target.IsEmpty)
                {
                    Point from = Edge(card, Center(target));
                    // The target is taken 2 px bigger so the arrowhead stops just outside the
                    // frame.
                    Point to = Edge(Rectangle.Inflate(target, 2, 2), Center(card));
                    using (var pen = new Pen(BoxColor(s), Math.Max(2f, 2 * k)) { CustomEndCap = new AdjustableArrowCap(3, 3) })
                        g.DrawLine(pen, from, to);
                }

                // Filled after the line so the card covers where the line starts.
                using (var b = new SolidBrush(CardColor(s)))
                    g.FillRectangle(b, card);
                var sm = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.None;
                if (s.Permanent)
                    using (var b = new SolidBrush(Theme.TargetDanger))
                        g.FillRectangle(b, card.X, card.Y, stripe, card.Height);
                g.SmoothingMode = sm;

                float tx = card.X + stripe + pad;
                using (var b = new SolidBrush(s.Permanent ? Theme.CardDangerHead : Theme.CardHead))
                    g.DrawString(head, headFont, b, new RectangleF(tx, card.Y + pad, textWidth, line.Height + 2));
                using (var b = new SolidBrush(Theme.Canvas))
                    g.DrawString(s.Say ?? "", labelFont, b,
                        new RectangleF(tx, card.Y + pad + line.Height + 3 * k, textWidth, say.Height + 4));
            }
        }

        static Point Center(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        /// <summary>
        /// Where a ray from r's centre toward p leaves r. For r = (0, 0, 100, 50) and p = (250,
        /// 25): dx = 200, t = 50 / 200 = 0.25, giving (100, 25) on the right edge. An axis with no
        /// movement gets MaxValue so it never limits t.
        /// </summary>
        static Point Edge(Rectangle r, Point p)
        {
            Point c = Center(r);
            double dx = p.X - c.X, dy = p.Y - c.Y;
            if (dx == 0 && dy == 0) return c;
            double tx = dx == 0 ? double.MaxValue : (r.Width / 2.0) / Math.Abs(dx);
            double ty = dy == 0 ? double.MaxValue : (r.Height / 2.0) / Math.Abs(dy);
            double t = Math.Min(tx, ty);
            return new Point((int)(c.X + dx * t), (int)(c.Y + dy * t));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && frame != null) { frame.Dispose(); frame = null; }
            base.Dispose(disposing);
        }
    }
}
