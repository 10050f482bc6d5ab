using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ShowMe
{
    // ---- one window's picture
    internal sealed class Shot : IDisposable
    {
        private const int MaxEdge = 1568;
        // PrintWindow flag asking for the window's full content
        private const uint RenderFullContent = 2;

        public Bitmap Image;
        public IntPtr Hwnd;
        public Rectangle Window;
        public double Scale;
        public string Title;
        public string App;
        public byte[] Signature;
        public List<KeyValuePair<string, Rectangle>> Controls = new List<KeyValuePair<string, Rectangle>>();

        public Point ToScreen(int x, int y)
        {
            return new Point(Window.X + (int)(x / Scale), Window.Y + (int)(y / Scale));
        }

        public Rectangle ToImage(Rectangle screen)
        {
            return new Rectangle((int)((screen.X - Window.X) * Scale), (int)((screen.Y - Window.Y) * Scale),
                (int)(screen.Width * Scale), (int)(screen.Height * Scale));
        }

        public string Png64()
        {
            using (var ms = new MemoryStream())
            {
                Image.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public void Dispose()
        {
            if (Image != null) Image.Dispose();
            Image = null;
        }

        public static Shot Take(IntPtr hwnd, Config cfg, bool withControls, out string refusal)
        {
            if (Native.Front() != hwnd) { refusal = "that window isn't in front"; return null; }
            refusal = Privacy.Refusal(hwnd, cfg);
            if (refusal != null) return null;
            string app = Native.ProcessName(hwnd).ToLowerInvariant();
            var bounds = Native.Bounds(hwnd);
            var rect = Native.WindowRect(hwnd);
            if (bounds.Width < 20 || bounds.Height < 20 || rect.IsEmpty)
            { refusal = "the window is too small or off screen"; return null; }
            var blanks = Privacy.FieldsToBlank(hwnd, app, cfg.HideTextBoxes);
            if (blanks == null) { refusal = "I couldn't find all the boxes to black out"; return null; }

            var full = new Bitmap(rect.Width, rect.Height, PixelFormat.Format24bppRgb);
            bool drawn;
            using (var g = Graphics.FromImage(full))
            {
                IntPtr hdc = g.GetHdc();
                try { drawn = Native.PrintWindow(hwnd, hdc, RenderFullContent); }
                finally { g.ReleaseHdc(hdc); }
            }
            if (!drawn)
            {
                full.Dispose();
                refusal = "the window wouldn't draw itself for me";
                return null;
            }

            // Look again after drawing: anything that moved or changed means the
            // picture can't be trusted.
            string title = Native.Title(hwnd);
            var controls = withControls
                ? Privacy.Controls(hwnd, app, 150, cfg.HideTextBoxes)
                : new List<KeyValuePair<string, Rectangle>>();
            var blanksAfter = Privacy.FieldsToBlank(hwnd, app, cfg.HideTextBoxes);
            string lateRefusal = Privacy.Refusal(hwnd, cfg);
            if (blanksAfter == null || lateRefusal != null || !Same(blanks, blanksAfter)
                || Native.WindowRect(hwnd) != rect || Native.Title(hwnd) != title || Native.Front() != hwnd)
            {
                full.Dispose();
                refusal = lateRefusal ?? "the window changed while I was looking";
                return null;
            }

            var crop = Rectangle.Intersect(
                new Rectangle(bounds.X - rect.X, bounds.Y - rect.Y, bounds.Width, bounds.Height),
                new Rectangle(Point.Empty, rect.Size));
            var cut = new Bitmap(crop.Width, crop.Height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(cut))
            {
                g.DrawImage(full, new Rectangle(0, 0, crop.Width, crop.Height), crop, GraphicsUnit.Pixel);
                foreach (var r in blanks.Concat(blanksAfter))
                {
                    var box = new Rectangle(r.X - bounds.X, r.Y - bounds.Y, r.Width, r.Height);
                    g.FillRectangle(Brushes.Black, box);
                    g.DrawRectangle(Pens.Gray, box);
                }
            }
            full.Dispose();

            double scale = Math.Min(1.0, (double)MaxEdge / Math.Max(cut.Width, cut.Height));
            var image = cut;
            if (scale < 1.0)
            {
                image = new Bitmap(Math.Max(1, (int)(cut.Width * scale)), Math.Max(1, (int)(cut.Height * scale)),
                    PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(image))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(cut, 0, 0, image.Width, image.Height);
                }
                cut.Dispose();
            }
            return new Shot
            {
                Image = image, Hwnd = hwnd, Window = bounds, Scale = scale, Title = title,
                App = Native.ProcessName(hwnd), Signature = Sign(image), Controls = controls
            };
        }

        private static bool Same(List<Rectangle> a, List<Rectangle> b)
        {
            if (a.Count != b.Count) return false;
            var sa = a.OrderBy(r => r.X).ThenBy(r => r.Y).ToList();
            var sb = b.OrderBy(r => r.X).ThenBy(r => r.Y).ToList();
            for (int i = 0; i < sa.Count; i++)
                if (sa[i] != sb[i]) return false;
            return true;
        }

        // A small grey thumbnail, to tell how much the window changed between looks.
        private static byte[] Sign(Bitmap img)
        {
            var sig = new byte[48 * 48];
            using (var small = new Bitmap(48, 48, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = InterpolationMode.Bilinear;
                    g.DrawImage(img, 0, 0, 48, 48);
                }
                for (int y = 0; y < 48; y++)
                    for (int x = 0; x < 48; x++)
                    {
                        var c = small.GetPixel(x, y);
                        sig[y * 48 + x] = (byte)((c.R * 3 + c.G * 6 + c.B) / 10);
                    }
            }
            return sig;
        }

        // Share of thumbnail pixels that moved noticeably; 1 when they can't be compared.
        public static double Change(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return 1.0;
            int changed = 0;
            for (int i = 0; i < a.Length; i++)
                if (Math.Abs(a[i] - b[i]) > 18) changed++;
            return (double)changed / a.Length;
        }
    }

    internal sealed class Step
    {
        public Rectangle Box;
        public bool Permanent;
        public bool Done;
        public string Error;
        public string Say = "";
        public string Sure = "sure";
    }

    // ---- settings the person can see and change
    internal sealed class Config
    {
        public bool HideTextBoxes;

        public string Model = "opus";
        public string Effort = "low";
        public string ClaudePath = "";
        public bool Sound = true;
        // "new window" | "every time" | "never"
        public string AskBeforeSending = "new window";
        public List<string> BlockedApps = new List<string>(new[]
        {
            "1Password", "Bitwarden", "KeePass", "KeePassXC", "LastPass", "Dashlane",
            "CredentialUIBroker", "consent", "LogonUI"
        });
        public List<string> BlockedTitleWords = new List<string>(new[]
        {
            "Password", "Bank", "Credit Union", "Chase", "Wells Fargo", "PayPal", "Venmo",
            "Coinbase", "Fidelity", "Schwab", "Vanguard"
        });

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GuideMe"); }
        }

        private static string FilePath { get { return Path.Combine(Folder, "config.json"); } }

        public static Config Load(out string error)
        {
            error = null;
            try
            {
                Directory.CreateDirectory(Folder);
                var ser = new JavaScriptSerializer();
                if (File.Exists(FilePath))
                {
                    var raw = File.ReadAllText(FilePath);
                    var obj = ser.Deserialize<Dictionary<string, object>>(raw);
                    if (obj == null || !obj.ContainsKey("BlockedApps") || !obj.ContainsKey("BlockedTitleWords"))
                    {
                        error = "the settings file is missing BlockedApps or BlockedTitleWords";
                        return null;
                    }
                    var c = ser.Deserialize<Config>(raw);
                    if (c == null || c.BlockedApps == null || c.BlockedTitleWords == null
                        || c.BlockedApps.Contains(null) || c.BlockedTitleWords.Contains(null)
                        || c.BlockedApps.Exists(delegate(string s){ return s.Trim().Length == 0; })
                        || c.BlockedTitleWords.Exists(delegate(string s){ return s.Trim().Length == 0; }))
                    {
                        error = "a do-not-look list in the settings file is empty or has a blank entry";
                        return null;
                    }
                    if (string.IsNullOrWhiteSpace(c.Model) || string.IsNullOrWhiteSpace(c.Effort))
                    { error = "the settings file is missing Model or Effort"; return null; }
                    c.AskBeforeSending = (c.AskBeforeSending ?? "").Trim().ToLowerInvariant();
                    if (Array.IndexOf(AskChoices, c.AskBeforeSending) < 0)
                    { error = "AskBeforeSending in the settings file must be \"new window\", \"every time\" or \"never\""; return null; }
                    // "never" means the preview has already been shown. If the marker
                    // file isn't there, fail toward asking rather than sending blind.
                    if (c.AskBeforeSending == "never" && !PreviewUsed) c.AskBeforeSending = "new window";
                    return c;
                }
                var d = new Config();
                File.WriteAllText(FilePath, Pretty(ser.Serialize(d)));
                return d;
            }
            catch (Exception e)
            {
                error = "the settings file has an error (" + e.Message + ")";
                return null;
            }
        }

        public static readonly string[] RemoteApps = new[]
        {
            "parsecd", "parsec", "mstsc", "msrdc", "TeamViewer", "AnyDesk",
            "RustDesk", "vncviewer", "tvnviewer", "Moonlight", "SplashtopRemote",
            "strwinclt", "JumpDesktop", "remoting_host", "NoMachine", "nxplayer"
        };
        public static readonly string[] RemoteTitleWords =
        {
            "Chrome Remote Desktop", "Remote Desktop Connection"
        };
        public static readonly string[] RemoteTitlesExact = { "Parsec" };

        public static readonly string[] AskChoices = { "new window", "every time", "never" };

        public static bool Save(Config c, string ask, out string error)
        {
            error = null;
            if (Array.IndexOf(AskChoices, ask) < 0) { error = "that isn't one of the choices"; return false; }
            try
            {
                c.AskBeforeSending = ask;
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, Pretty(new JavaScriptSerializer().Serialize(c)));
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        // Has the person ever been shown the preview? This only decides whether to
        // ask before the first one.
        public static bool PreviewUsed { get { try { return File.Exists(UsedMark); } catch (Exception) { return false; } } }
        public static bool MarkPreviewUsed()
        {
            try { if (!File.Exists(UsedMark)) File.WriteAllText(UsedMark, DateTime.Now.ToString("s")); return true; }
            catch (Exception) { return false; }
        }
        private static string UsedMark { get { return Path.Combine(Folder, "preview-used.txt"); } }

        public static void Open()
        {
            Process.Start("notepad.exe", "\"" + FilePath + "\"");
        }

        private static string Pretty(string s)
        {
            var sb = new StringBuilder();
            int depth = 0;
            bool str = false;
            bool esc = false;   // the character before began an escape inside a string
            foreach (char ch in s)
            {
                // strings are copied through untouched, so a comma or bracket inside
                // one isn't broken onto a new line
                if (ch == '"')
                {
                    // an escaped quote doesn't open or close a string
                    if (!esc) str = !str;
                }
                esc = str && !esc && ch == '\\';
                if (str) { sb.Append(ch); continue; }
                if (ch == '{' || ch == '[') { sb.Append(ch).Append('\n').Append(' ', ++depth * 2); }
                else if (ch == '}' || ch == ']') { sb.Append('\n').Append(' ', --depth * 2).Append(ch); }
                else if (ch == ',') { sb.Append(ch).Append('\n').Append(' ', depth * 2); }
                else if (ch == ':') { sb.Append(": "); }
                else { sb.Append(ch); }
            }
            return sb.ToString();
        }
    }
}
