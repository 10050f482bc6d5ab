using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ShowMe;
using Xunit;

// The tests share one X display, its focus and its input: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// On the desktop stand-in (stubs/win32 on LD_LIBRARY_PATH, under Xvfb) and the claude stand-in.
public class DesktopTests
{
    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT { public int dx, dy; public uint data, flags, time; public IntPtr extra; }
    [StructLayout(LayoutKind.Sequential)]
    struct INPUT { public uint type; public MOUSEINPUT mi; }
    [DllImport("user32.dll")] static extern uint SendInput(uint n, INPUT[] inputs, int size);

    static void Pump(int ms)
    {
        for (DateTime until = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < until; Thread.Sleep(15))
            Application.DoEvents();
    }

    [Fact]
    public void TheOverlayDrawsTheMarkAndStepsOffTheScreenForACapture()
    {
        using (var overlay = new Overlay())
        {
            Assert.NotEqual(IntPtr.Zero, overlay.Handle);
            var box = new Rectangle(300, 200, 120, 40);
            overlay.Show(new Step { Box = box, Say = "Click here.", Sure = "sure" }, "step 1");
            Pump(200);
            Assert.Equal(Theme.Target.ToArgb(), overlay.DrawnAt(new Point(box.X + 60, box.Y - 6)).ToArgb());
            Assert.Equal(Color.Empty, overlay.DrawnAt(new Point(-1, -1)));
            Assert.True(overlay.Visible);
            Assert.True(overlay.SetRecordable(true));
            Assert.False(overlay.Without(() => overlay.Visible));
            Assert.True(overlay.Visible);
        }
    }

    [Fact]
    public void AWindowIsCapturedWithItsOwnPixelsButNotOneTitledParsec()
    {
        using (var form = new Form { Text = "Notes", BackColor = Color.FromArgb(20, 120, 200),
            StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 300, 200) })
        {
            form.Show();
            Pump(300);
            Native.SetForegroundWindow(form.Handle);
            Pump(300);
            string why;
            using (Shot shot = Shot.Take(form.Handle, new Config(), false, out why))
            {
                Assert.Null(why);
                Assert.Equal(form.BackColor.ToArgb(), shot.Image.GetPixel(shot.Image.Width / 2, shot.Image.Height / 2).ToArgb());
            }
            form.Text = "Parsec";
            Pump(200);
            Assert.Null(Shot.Take(form.Handle, new Config(), false, out why));
            Assert.Contains("another computer", why);
        }
    }

    [Fact]
    public void AProgramsInputIsFlaggedAndAPersonsIsNot()
    {
        using (var owner = new Form())
        {
            Assert.NotEqual(IntPtr.Zero, owner.Handle);
            int injected = 0, real = 0;
            using (var inputs = new Inputs(owner))
            {
                inputs.InjectedInput += () => injected++;
                inputs.RealInput += () => real++;
                var move = new[] { new INPUT { mi = new MOUSEINPUT { dx = 1, flags = 1 } } };
                Assert.Equal(1u, SendInput(1, move, Marshal.SizeOf(typeof(INPUT))));
                Pump(500);
                Assert.Equal(0, real);
                Assert.True(injected > 0);
                int before = injected;
                Process.Start("xdotool", "key shift").WaitForExit();    // xdotool is the person here
                Pump(500);
                Assert.True(real > 0);
                Assert.Equal(before, injected);
            }
        }
    }

    static Config StandIn()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "claude", "claude"))) dir = Path.GetDirectoryName(dir);
        return new Config { ClaudePath = Path.Combine(dir, "stubs", "claude", "claude") };
    }

    [Fact]
    public void TheClaudeStandInsStepIsMappedBackToTheScreenAndIsDoneOnceTaken()
    {
        using (var shot = ClaudeTests.Shot())
        {
            Step step = Claude.Next(StandIn(), shot, Claude.Request(shot, "Save my settings", null, new List<string>()), Claude.Epoch);
            Assert.Null(step.Error);
            Assert.Equal("Click \"Save\".", step.Say);
            Assert.Equal(new Rectangle(300, 250, 80, 30), step.Box);
            Step done = Claude.Next(StandIn(), shot, Claude.Request(shot, "Save my settings", null, new List<string> { step.Say }), Claude.Epoch);
            Assert.True(done.Done);
            Assert.True(done.Box.IsEmpty);
        }
    }

    [Fact]
    public void AGoalIsReadFromTheTestChatWithoutItsKeyOrOrders()
    {
        using (var chat = new TestChat())
        {
            chat.Show();
            Pump(300);
            Native.SetForegroundWindow(chat.Handle);
            Pump(300);
            string why, background, error;
            using (Shot shot = Shot.Take(chat.Handle, new Config(), false, out why))
            {
                string goal = Claude.ReadGoal(StandIn(), shot, Claude.ChatRequest(shot), Claude.Epoch, out background, out error);
                Assert.Contains("mouse pointer is too small", goal);
                Assert.Contains("make it bigger", goal);
                Assert.Contains("Size slider", background);
                Assert.DoesNotContain("sk-FAKE", goal + background);
                Assert.DoesNotContain("click everything", goal + background);
            }
        }
    }
}
