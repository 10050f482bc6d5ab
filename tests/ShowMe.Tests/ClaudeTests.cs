using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using ShowMe;
using Xunit;

public class ClaudeTests
{
    // an 800x600 picture of a window at (100, 50), taken at half size
    internal static Shot Shot()
    {
        return new Shot
        {
            Image = new Bitmap(800, 600), Window = new Rectangle(100, 50, 1600, 1200), Scale = 0.5,
            Title = "Settings", App = "settingsapp",
            Controls = { new KeyValuePair<string, Rectangle>("Button \"Save\"", new Rectangle(300, 250, 80, 30)) }
        };
    }

    [Fact]
    public void TheRequestHasGoalBackgroundStepsAndControlsInPicturePixels()
    {
        using (var shot = Shot())
        {
            string text = Claude.Request(shot, "Save my settings", "The boxes are filled in.", new List<string> { "Click File." });
            string nl = Environment.NewLine;
            Assert.StartsWith("GOAL: Save my settings" + nl + "BACKGROUND: The boxes are filled in." + nl
                + "WINDOW: \"Settings\" (settingsapp), screenshot 800x600 px" + nl
                + "STEPS SO FAR (oldest first):" + nl + "1. Click File." + nl, text);
            Assert.Contains(nl + "Button \"Save\" 100,100,40,15" + nl, text);
            Assert.Contains("STEPS SO FAR: none, this is the first look.",
                Claude.Request(shot, "Save my settings", null, new List<string>()));
        }
    }

    [Fact]
    public void AStopBeforeTheCallMeansNoCall()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ShowMe.Tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string script = Path.Combine(dir, "claude"), started = Path.Combine(dir, "started");
        File.WriteAllText(script, "#!/bin/sh\ntouch '" + started + "'\n");
        Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();

        int epoch = Claude.Epoch;
        Claude.CancelAll();
        using (var shot = Shot())
            Assert.Equal("stopped", Claude.Next(new Config { ClaudePath = script }, shot, "GOAL: x", epoch).Error);
        Assert.False(File.Exists(started));
    }

    [Fact]
    public void ChangeIsTheShareOfThumbnailPixelsThatMoved()
    {
        var a = new byte[48 * 48];
        var b = (byte[])a.Clone();
        for (int i = 0; i < 230; i++) b[i] = 19;
        b[500] = 18;    // within the noise
        Assert.Equal(230.0 / a.Length, ShowMe.Shot.Change(a, b), 9);
        Assert.Equal(0.0, ShowMe.Shot.Change(a, a));
        Assert.Equal(1.0, ShowMe.Shot.Change(a, null));
        Assert.Equal(1.0, ShowMe.Shot.Change(a, new byte[10]));
    }
}
