using MeetingControlServer.Avalonia.Services;
using Xunit;

namespace MeetingControl.Tests;

public class MacUpdateFeedTests
{
    [Fact]
    public void AGoodFeedIsReadAndComparedWithTheRunningBuild()
    {
        var update = MacUpdateFeed.Parse("""{"version":"2.1","url":"https://downloads.site.example/mc-2.1.dmg"}""");
        Assert.NotNull(update);
        Assert.True(MacUpdateFeed.IsNewer(update!, new Version(2, 0, 9)));
        Assert.False(MacUpdateFeed.IsNewer(update!, new Version(2, 1, 0, 0)));
    }

    [Theory]
    [InlineData("""{"version":"2.1","url":"https://othersite.example/mc.dmg"}""")]
    [InlineData("""{"version":"2.1","url":"http://site.example/mc.dmg"}""")]
    [InlineData("""{"version":"two","url":"https://site.example/mc.dmg"}""")]
    [InlineData("<html>502</html>")]
    public void AFeedThatFailsACheckIsNothing(string json) => Assert.Null(MacUpdateFeed.Parse(json));
}
