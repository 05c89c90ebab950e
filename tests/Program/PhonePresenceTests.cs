/*
 * Runs PhonePresence with a hand-moved clock and a 30-second timeout, logging Connected and
 * Disconnected as "+name/type" and "-name/reason". Streams are grouped by name: several under one
 * name arrive once and leave with the last. A rename shows as a leave and an arrival, and Tick
 * drops a phone not seen within the timeout.
 */
using MeetingControlProto;
using MeetingControlServer.Avalonia.Services;
using Xunit;

namespace MeetingControl.Tests;

public class PhonePresenceTests
{
    DateTime _now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    readonly List<string> _events = new();

    PhonePresence Make()
    {
        // The clock lambda reads _now on every call, so moving _now moves time for the presence.
        var presence = new PhonePresence(() => _now, TimeSpan.FromSeconds(30));
        presence.Connected += (name, type) => _events.Add($"+{name}/{type}");
        presence.Disconnected += (name, why) => _events.Add($"-{name}/{why}");
        return presence;
    }

    static DeviceProfile Phone(string id, string name) => new() { DeviceId = id, DeviceName = name };

    [Fact]
    public void ArrivesOnceAndLeavesOnlyWithTheLastStreamOfAName()
    {
        var presence = Make();
        presence.Seen(Phone("a", "Ann"));
        presence.Seen(Phone("a", "Ann"));
        presence.Seen(Phone("b", "Ann"));
        // The second name "Ann" under id "b" adds no event. These profiles set no device type, yet
        // Connected reports iOS.
        Assert.Equal(new[] { "+Ann/iOS" }, _events);

        presence.Left("a");
        Assert.Single(_events);
        presence.Left("b");
        Assert.Equal("-Ann/Disconnected", _events[^1]);
        Assert.Empty(presence.Phones);
    }

    [Fact]
    public void ARenameLeavesTheOldNameAndArrivesUnderTheNew()
    {
        var presence = Make();
        presence.Seen(Phone("a", "Ann's iPhone"));
        presence.Seen(Phone("a", "Ann"));
        Assert.Equal(new[] { "+Ann's iPhone/iOS", "-Ann's iPhone/Renamed", "+Ann/iOS" }, _events);
    }

    [Fact]
    public void APhoneThatStopsPingingIsDroppedAfterTheTimeout()
    {
        var presence = Make();
        presence.Seen(Phone("a", "Ann"));
        _now += TimeSpan.FromSeconds(20);
        presence.Seen(Phone("a", "Ann"));   // a later ping keeps it
        _now += TimeSpan.FromSeconds(20);
        presence.Tick();
        Assert.Single(presence.Phones);

        // Trace: seen at 0 s and 20 s, so at 40 s it is 20 s quiet and kept. At 60 s it is 40 s
        // quiet, past 30, so it is dropped.
        _now += TimeSpan.FromSeconds(20);
        presence.Tick();
        Assert.Empty(presence.Phones);
        Assert.Equal("-Ann/StoppedAnswering", _events[^1]);
    }
}
