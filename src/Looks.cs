using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ShowMe
{
    /// <summary>
    /// `--looks DIR`: writes pictures of what the guide shows into DIR, to check its
    /// looks without Claude: the overlay with each kind of step over a made-up
    /// window, the goal box for each source, the preview, the turn-off question and
    /// the picture viewer. 0 when all were written.
    /// </summary>
    static class Looks
    {
        public static int Run(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                Rectangle button;
                using (Bitmap window = MadeUpWindow(out button))
                {
                    var at = new Point(160, 140);
                    button.Offset(at);
                    using (var o = new Overlay())
                    {
                        if (o.Handle == IntPtr.Zero) return 1;     // made now: drawing needs it
                        o.SetHidden(true);      // drawn into its frame, never put on the screen
                        at.Offset(o.Bounds.Location);
                        button.Offset(o.Bounds.Location);
                        const string say = "Click \"Save settings\". It keeps the changes you made.";
                        Mark(dir, "step-sure", o, window, at, new Step { Box = button, Say = say }, "step 1");
                        Mark(dir, "step-think", o, window, at, new Step { Box = button, Say = say, Sure = "think" }, "step 2");
                        Mark(dir, "step-unsure", o, window, at, new Step { Box = button, Say = say, Sure = "unsure" }, "step 3");
                        Mark(dir, "step-permanent", o, window, at,
                            new Step { Box = button, Say = "Click \"Save settings\". This replaces the old settings.", Permanent = true }, "step 4");
                        Mark(dir, "step-done", o, window, at,
                            new Step { Done = true, Say = "Done: the settings are saved; the window says so under the button." }, "done");
                        Mark(dir, "paused", o, window, at,
                            new Step { Say = "Not looking: a password box is active. Ctrl+Alt+Space to try again.", Sure = "unsure" }, "paused");
                        if (!o.SetRecordable(true)) return 1;
                        Mark(dir, "demo", o, window, at, new Step { Box = button, Say = say }, "step 1");
                    }

                    var shot = new Shot
                    {
                        Image = window, Title = "Settings", App = "settingsapp", Scale = 1,
                        Window = new Rectangle(at, window.Size),
                        Controls = { new KeyValuePair<string, Rectangle>("Button \"Save settings\"", button) }
                    };
                    string request = Claude.Request(shot, "Save my settings", "The boxes are already filled in.",
                        new List<string> { "Type the token into \"API token\"." });
                    Dialog(dir, "goal-typed", new GoalForm(null, null, GoalSource.Typed));
                    Dialog(dir, "goal-offered", new GoalForm("Save my settings", "The boxes are already filled in.", GoalSource.Offered));
                    Dialog(dir, "goal-from-chat", new GoalForm("Make the mouse pointer bigger",
                        "The chat says: Settings, Accessibility, Mouse pointer and touch, then the Size slider.", GoalSource.FromChat));
                    Dialog(dir, "goal-nothing-in-chat", new GoalForm(null, null, GoalSource.NothingInChat));
                    Dialog(dir, "send", new SendForm(window, request, shot.App));
                    Dialog(dir, "turn-off", new TurnOffForm());
                    Dialog(dir, "picture-view", new PictureView(window, request, "What Claude saw: settingsapp, 9:41 AM"));
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Couldn't write the looks: " + e.Message);
                return 1;
            }
        }

        // the overlay's frame over a plain screen with the made-up window on it
        static void Mark(string dir, string name, Overlay o, Bitmap window, Point at, Step step, string status)
        {
            o.Show(step, status);
            using (var screen = new Bitmap(o.Frame.Width, o.Frame.Height))
            {
                using (var g = Graphics.FromImage(screen))
                {
                    g.Clear(Color.FromArgb(58, 110, 165));
                    g.DrawImage(window, at.X - o.Bounds.X, at.Y - o.Bounds.Y);
                    g.DrawImage(o.Frame, 0, 0);
                }
                screen.Save(Path.Combine(dir, name + ".png"), ImageFormat.Png);
            }
        }

        static void Dialog(string dir, string name, Form form)
        {
            bool mono = Type.GetType("Mono.Runtime") != null;
            using (form)
            using (var bmp = new Bitmap(mono ? form.ClientSize.Width : form.Width, mono ? form.ClientSize.Height : form.Height))
            {
                if (mono) Draw(form, bmp, Point.Empty);
                else form.DrawToBitmap(bmp, new Rectangle(Point.Empty, form.Size));
                bmp.Save(Path.Combine(dir, name + ".png"), ImageFormat.Png);
            }
        }

        // Mono's DrawToBitmap draws the control's own client area only: the controls in it are drawn here
        static void Draw(Control c, Bitmap into, Point at)
        {
            using (var b = new Bitmap(Math.Max(1, c.ClientSize.Width), Math.Max(1, c.ClientSize.Height)))
            {
                c.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size));
                using (var g = Graphics.FromImage(into)) g.DrawImage(b, at);
            }
            for (int i = c.Controls.Count - 1; i >= 0; i--)     // back to front
                Draw(c.Controls[i], into, new Point(at.X + c.Controls[i].Left, at.Y + c.Controls[i].Top));
        }

        // a settings window like the self-test's, drawn
        static Bitmap MadeUpWindow(out Rectangle button)
        {
            var bmp = new Bitmap(520, 240);
            button = new Rectangle(24, 170, 160, 32);
            using (var g = Graphics.FromImage(bmp))
            using (var f = Theme.UI(10, 1, false))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Gainsboro, 0, 0, bmp.Width, 30);
                g.DrawString("Settings", f, Brushes.Black, 10, 6);
                g.DrawString("API token", f, Brushes.Black, 24, 62);
                g.DrawString("Password", f, Brushes.Black, 24, 112);
                foreach (int y in new[] { 58, 108 })
                {
                    g.DrawRectangle(Pens.Gray, 140, y, 350, 26);
                }
                g.DrawString("••••••••", f, Brushes.Black, 146, 112);
                g.FillRectangle(Brushes.WhiteSmoke, button);
                g.DrawRectangle(Pens.Gray, button);
                g.DrawString("Save settings", f, Brushes.Black, button.X + 30, button.Y + 7);
                Theme.Frame(g, new Rectangle(Point.Empty, bmp.Size), Color.Gray);
            }
            return bmp;
        }
    }
}
