using System.Text;
using ShowMe;
using Xunit;

public class HandoffTests
{
    [Fact]
    public void AGoalIsCleanedToOneShortPlainLine()
    {
        string goal = Handoff.Clean("Turn on\r\nNight light\u200B\u202E\tplease" + new string('x', 400));
        Assert.StartsWith("Turn on Night light please", goal);
        Assert.True(goal.Length <= 200);
        Assert.Equal(-1, goal.IndexOfAny(new[] { '\r', '\n', '\t', '\u200B', '\u202E' }));
        Assert.Null(Handoff.Clean(" \r\n\t "));

        string cut = Handoff.Clean(new string('a', 198) + "😀😀");
        Assert.True(cut.Length <= 200);
        new UTF8Encoding(false, true).GetBytes(cut);    // throws on half a surrogate pair
    }

    [Fact]
    public void TheBackgroundLosesKeysAndInvisibleCharacters()
    {
        string keys = Handoff.CleanContext(
            "Paste sk-proj-AbC123dEf456GhI789 into the Key field; token ghp_abcdefghij1234567890 too");
        Assert.DoesNotContain("sk-proj", keys);
        Assert.DoesNotContain("ghp_", keys);
        Assert.Contains("Key field", keys);
        Assert.Equal("Turn on Night light", Handoff.CleanContext("Turn on\U000E0041\U000E0042 Night light\uE000"));

        string longer = Handoff.CleanContext("We made the key already.\r\nIt goes in the 3D field." + new string('y', 3000));
        Assert.True(longer.Length <= 1500);
        Assert.StartsWith("We made the key already. It goes", longer);
    }
}
