/*
 * Turns the per-stream changes that ConnectedDeviceTracker reports, keyed by device id, into
 * arrival and departure events keyed by device name. Seen, Drop and Tick each ask the tracker for
 * a change. LeaveIfLast and Listed then scan the remaining listings, so a name shared by several
 * streams is announced once when it arrives and once when its last stream leaves. All tracker
 * access goes through _gate, and the events fire while that lock is held, so every handler runs
 * inside it.
 */
using MeetingControlProto;
using MeetingControlServer.Services;

namespace MeetingControlServer.Avalonia.Services;

/// <summary>Why a phone went away, which decides what the host says about it.</summary>
public enum PhoneLeft
{
    /// <summary>It said it was leaving.</summary>
    Disconnected,

    /// <summary>It stopped pinging for longer than the timeout.</summary>
    StoppedAnswering,

    /// <summary>The host removed it.</summary>
    Removed,

    /// <summary>It is now listed under another name.</summary>
    Renamed,
}

/// <summary>Phones by name rather than by stream, shared by both builds' hosts.</summary>
/// <remarks>Only the last listing a name held counts as leaving, and a name is announced as
/// arriving only when no other listing holds it.
///
/// Thread-safe: Seen, Left, Removed and Tick all run under one lock.</remarks>
public sealed class PhonePresence
{
    readonly ConnectedDeviceTracker _devices;
    readonly Func<DateTime> _utcNow;
    readonly object _gate = new();

    /// <summary>Raised with the device name and its type - "iOS" when the phone gives none.</summary>
    public event Action<string, string>? Connected;

    /// <summary>Raised with the name and why it went.</summary>
    public event Action<string, PhoneLeft>? Disconnected;

    /// <summary>Injected so the timeout is testable without waiting it out; DateTime.UtcNow by default.</summary>
    public PhonePresence(Func<DateTime>? utcNow = null, TimeSpan? timeout = null)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _devices = new ConnectedDeviceTracker(timeout);
    }

    /// <summary>How long a phone may go quiet before it is dropped.</summary>
    public TimeSpan Timeout => _devices.Timeout;

    /// <summary>Every phone still in the list.</summary>
    public IReadOnlyList<DeviceProfile> Phones => _devices.Devices;

    /// <summary>A ping has arrived.</summary>
    public void Seen(DeviceProfile? device)
    {
        // Pings with no device or an empty id are ignored and raise nothing.
        if (device is null || string.IsNullOrEmpty(device.DeviceId)) return;
        lock (_gate)
        {
            // Read before OnPing applies the ping, so on a rename it still holds the name this
            // listing had.
            var oldName = _devices.NameOf(device.DeviceId);

            switch (_devices.OnPing(device, _utcNow()))
            {
                case DeviceChange.None:
                    return;

                // Added and Renamed both fall through to the announcement. Listed skips this
                // device's own listing, so the device cannot hide its own arrival.
                case DeviceChange.Added:
                    break;

                case DeviceChange.Renamed:
                    // Example: two streams are named Ann's iPhone and one is renamed to Ann. The
                    // other stream still lists Ann's iPhone, so no Renamed leave is raised.
                    LeaveIfLast(oldName, PhoneLeft.Renamed);
                    break;
            }

            // Announce the name only when no other listing holds it.
            if (!Listed(device.DeviceName, exceptId: device.DeviceId))
                Connected?.Invoke(device.DeviceName, string.IsNullOrEmpty(device.DeviceType) ? "iOS" : device.DeviceType);
        }
    }

    /// <summary>The phone's own call that it is going.</summary>
    public void Left(string deviceId) => Drop(deviceId, PhoneLeft.Disconnected);

    /// <summary>The host dropped the phone itself.</summary>
    public void Removed(string deviceId) => Drop(deviceId, PhoneLeft.Removed);

    /// <summary>Forgets phones that have gone quiet - the caller owns the timer and calls this periodically.</summary>
    public void Tick()
    {
        lock (_gate)
        {
            // What the expired streams listed, before the tracker lets go of them.
            var names = _devices.Devices.ToDictionary(d => d.DeviceId, d => d.DeviceName);
            // Expired ids missing from the snapshot become Unknown. Distinct makes two expired
            // streams with one name raise a single leave.
            foreach (var name in _devices.RemoveExpired(_utcNow()).Select(id => names.GetValueOrDefault(id, "Unknown")).Distinct().ToList())
                LeaveIfLast(name, PhoneLeft.StoppedAnswering);
        }
    }

    void Drop(string deviceId, PhoneLeft why)
    {
        lock (_gate)
        {
            var name = _devices.NameOf(deviceId);
            // The name is read before OnDisconnected so it is known even if the tracker drops the
            // listing. An unknown id or a false result raises nothing.
            if (name is null || !_devices.OnDisconnected(deviceId)) return;
            LeaveIfLast(name, why);
        }
    }

    void LeaveIfLast(string name, PhoneLeft why)
    {
        if (!Listed(name))
            Disconnected?.Invoke(name, why);
    }

    /// <summary>
    /// Names match ordinally, so Ann and ann count as different phones.
    /// </summary>
    bool Listed(string name, string? exceptId = null) =>
        _devices.Devices.Any(d => d.DeviceId != exceptId && string.Equals(d.DeviceName, name, StringComparison.Ordinal));
}
