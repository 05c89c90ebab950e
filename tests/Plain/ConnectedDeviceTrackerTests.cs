/*
 * The connected phones list PhonePresence is built on.
 */
using MeetingControlProto;
using MeetingControlServer.Services;
using Xunit;

namespace MeetingControl.Tests;

public class ConnectedDeviceTrackerTests
{
    static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    static DeviceProfile Phone(string id, string name) => new() { DeviceId = id, DeviceName = name };

    [Fact]
    public void Ping_adds_then_renames_and_disconnect_drops_once()
    {
        var tracker = new ConnectedDeviceTracker(TimeSpan.FromSeconds(30));

        Assert.Equal(DeviceChange.Added, tracker.OnPing(Phone("a", "Ann"), T0));
        Assert.Equal(DeviceChange.None, tracker.OnPing(Phone("a", "Ann"), T0.AddSeconds(1)));
        Assert.Equal(DeviceChange.Renamed, tracker.OnPing(Phone("a", "Ann's iPhone"), T0.AddSeconds(2)));
        Assert.Equal("Ann's iPhone", tracker.NameOf("a"));

        Assert.True(tracker.OnDisconnected("a"));
        Assert.False(tracker.OnDisconnected("a"));
        Assert.Null(tracker.NameOf("a"));
        Assert.Empty(tracker.Devices);
    }

    [Fact]
    public void RemoveExpired_drops_only_phones_silent_longer_than_the_timeout()
    {
        var tracker = new ConnectedDeviceTracker(TimeSpan.FromSeconds(30));
        tracker.OnPing(Phone("a", "Ann"), T0);
        tracker.OnPing(Phone("b", "Bob"), T0);
        tracker.OnPing(Phone("b", "Bob"), T0.AddSeconds(20)); // a later ping keeps Bob

        Assert.Empty(tracker.RemoveExpired(T0.AddSeconds(30)));
        Assert.Equal(["a"], tracker.RemoveExpired(T0.AddSeconds(31)));
        Assert.Equal(["b"], tracker.Devices.Select(d => d.DeviceId));
    }
}
