using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Runtime.InteropServices;

namespace ShowMe
{
    /// <summary>
    /// The guide's colours and lettering: a light pill, dark cards with light words,
    /// a blue mark, and red for what can't be undone.
    /// </summary>
    static class Theme
    {
        public static readonly Color Target = Color.FromArgb(30, 136, 255);
        public static readonly Color TargetDanger = Color.FromArgb(235, 64, 52);
        public static readonly Color Mint = Color.FromArgb(52, 199, 137);
        public static readonly Color Coral = Color.FromArgb(255, 111, 97);
        public static readonly Color Ink = Color.FromArgb(28, 30, 34);
        public static readonly Color Muted = Color.FromArgb(110, 112, 120);
        public static readonly Color Edge = Color.FromArgb(200, 202, 208);
        public static readonly Color Canvas = Color.FromArgb(250, 250, 248);
        public static readonly Color CardGuess = Color.FromArgb(168, 104, 0);
        public static readonly Color CardSure = Color.FromArgb(26, 32, 44);
        public static readonly Color CardHead = Color.FromArgb(150, 220, 190);
        public static readonly Color CardDanger = Color.FromArgb(96, 18, 22);
        public static readonly Color CardDangerHead = Color.FromArgb(255, 190, 180);

        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>The interface font at a size in points, times the window's scale.</summary>
        public static Font UI(float points, float k, bool bold)
        {
            return new Font("Segoe UI", points * k, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>How much bigger than at 96 dpi things are drawn on the window's screen.</summary>
        public static float Scale(IntPtr hwnd)
        {
            uint dpi = GetDpiForWindow(hwnd);
            return dpi == 0 ? 1f : dpi / 96f;
        }

        /// <summary>A one-pixel outline just inside the rectangle.</summary>
        public static void Frame(Graphics g, Rectangle r, Color c)
        {
            using (var pen = new Pen(c, 1))
                g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        /// <summary>A mint square with the blue mark in it.</summary>
        public static Icon TrayIcon()
        {
            using (var bmp = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var b = new SolidBrush(Mint)) g.FillRectangle(b, 2, 2, 28, 28);
                    using (var pen = new Pen(Target, 4)) g.DrawRectangle(pen, 9, 9, 14, 14);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }

    static class Sound
    {
        /// <summary>A short sound as the pointer reaches the mark; a sharper one for what can't be undone.</summary>
        public static void OnMark(bool permanent)
        {
            (permanent ? SystemSounds.Exclamation : SystemSounds.Asterisk).Play();
        }
    }
}
