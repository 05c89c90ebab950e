/*
 * The phones whose streams are connected, keyed by device id, with when each last pinged. It
 * reports what a ping changed and which phones went quiet; PhonePresence turns that into arrivals
 * and departures by name and does the locking.
 */
using MeetingControlProto;

namespace MeetingControlServer.Services;

/// <summary>What a ping changed in the list.</summary>
public enum DeviceChange
{
    /// <summary>A known device under its known name.</summary>
    None,

    /// <summary>A device id not listed before.</summary>
    Added,

    /// <summary>A known device id that now gives another name.</summary>
    Renamed,
}

/// <summary>Connected phones by device id, dropped after Timeout without a ping.</summary>
/// <remarks>Not thread-safe: the caller locks.</remarks>
public sealed class ConnectedDeviceTracker
{
    sealed class Entry
    {
        public DeviceProfile Profile;
        public DateTime LastSeen;

        public Entry(DeviceProfile profile, DateTime lastSeen)
        {
            Profile = profile;
            LastSeen = lastSeen;
        }
    }

    /// <summary>How often the caller should call RemoveExpired.</summary>
    public static TimeSpan CheckInterval { get; } = TimeSpan.FromSeconds(5);

    readonly List<Entry> _entries = [];

    /// <param name="timeout">How long a phone may go without a ping; 30 seconds when null.</param>
    public ConnectedDeviceTracker(TimeSpan? timeout = null) => Timeout = timeout ?? TimeSpan.FromSeconds(30);

    /// <summary>How long a phone may go without a ping before RemoveExpired drops it.</summary>
    public TimeSpan Timeout { get; }

    /// <summary>The listed devices in the order they arrived (a snapshot).</summary>
    public IReadOnlyList<DeviceProfile> Devices => _entries.Select(e => e.Profile).ToList();

    /// <summary>The name the device is listed under, or null when it isn't listed.</summary>
    public string? NameOf(string id) => Find(id)?.Profile.DeviceName;

    /// <summary>Lists the device or refreshes its last ping, and says what changed.</summary>
    public DeviceChange OnPing(DeviceProfile device, DateTime utcNow)
    {
        var entry = Find(device.DeviceId);
        if (entry is null)
        {
            _entries.Add(new Entry(device.Clone(), utcNow));
            return DeviceChange.Added;
        }
        entry.LastSeen = utcNow;
        var renamed = !string.Equals(entry.Profile.DeviceName, device.DeviceName, StringComparison.Ordinal);
        entry.Profile = device.Clone();
        return renamed ? DeviceChange.Renamed : DeviceChange.None;
    }

    /// <summary>Drops the device; false when it wasn't listed.</summary>
    public bool OnDisconnected(string id) => _entries.RemoveAll(e => e.Profile.DeviceId == id) > 0;

    /// <summary>Drops the devices silent for longer than Timeout and returns their ids.</summary>
    public IReadOnlyList<string> RemoveExpired(DateTime utcNow)
    {
        var expired = _entries.Where(e => utcNow - e.LastSeen > Timeout).ToList();
        _entries.RemoveAll(expired.Contains);
        return expired.Select(e => e.Profile.DeviceId).ToList();
    }

    Entry? Find(string id) => _entries.Find(e => e.Profile.DeviceId == id);
}
