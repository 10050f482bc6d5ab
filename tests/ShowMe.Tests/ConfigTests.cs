using System;
using System.IO;
using ShowMe;
using Xunit;

// Each test gets its own empty settings folder (Mono takes LocalApplicationData from XDG_DATA_HOME).
public class ConfigTests
{
    readonly string file;

    public ConfigTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "ShowMe.Tests-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Config.Folder);
        file = Path.Combine(Config.Folder, "config.json");
    }

    [Theory]
    [InlineData("{\"Model\":\"opus\"}", "missing BlockedApps or BlockedTitleWords")]
    [InlineData("{\"BlockedApps\":[\"KeePass\",\" \"],\"BlockedTitleWords\":[\"Bank\"]}", "blank entry")]
    [InlineData("{\"BlockedApps\":[\"KeePass\"],\"BlockedTitleWords\":[\"Bank\"],\"AskBeforeSending\":\"sometimes\"}", "AskBeforeSending")]
    public void ABadFileIsRefusedWithItsReason(string json, string reason)
    {
        File.WriteAllText(file, json);
        string error;
        Assert.Null(Config.Load(out error));
        Assert.Contains(reason, error);
    }

    [Fact]
    public void NeverAsksInANewWindowUntilThePreviewWasUsed()
    {
        File.WriteAllText(file, "{\"BlockedApps\":[\"KeePass\"],\"BlockedTitleWords\":[\"Bank\"],\"AskBeforeSending\":\" Never \"}");
        string error;
        Assert.Equal("new window", Config.Load(out error).AskBeforeSending);
        Assert.True(Config.MarkPreviewUsed());
        Assert.Equal("never", Config.Load(out error).AskBeforeSending);
    }

    [Fact]
    public void TheFirstStartWritesTheDefaults()
    {
        string error;
        Config first = Config.Load(out error);
        Assert.Null(error);
        Assert.True(File.Exists(file));
        Config again = Config.Load(out error);
        Assert.Equal(first.BlockedApps, again.BlockedApps);
        Assert.Equal(first.BlockedTitleWords, again.BlockedTitleWords);
        Assert.Equal("new window", again.AskBeforeSending);
    }
}
