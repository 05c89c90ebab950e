/*
 * MacUpdateFeed.Parse must return null for a feed pointing to another site, using plain http, with
 * a non-numeric version, or not JSON at all.
 */
using MeetingControlServer.Avalonia.Services;
using Xunit;

namespace MeetingControl.Tests;

public class MacUpdateFeedTests
{
    [Theory]
    [InlineData("""{"version":"2.1","url":"https://othersite.example/mc.dmg"}""")]
    [InlineData("""{"version":"2.1","url":"http://site.example/mc.dmg"}""")]
    [InlineData("""{"version":"two","url":"https://site.example/mc.dmg"}""")]
    [InlineData("<html>502</html>")]
    public void AFeedThatFailsACheckIsNothing(string json) => Assert.Null(MacUpdateFeed.Parse(json));
}
