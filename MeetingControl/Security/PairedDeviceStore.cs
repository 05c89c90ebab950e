/*
 * The register of paired phones, kept as JSON in one file so pairings survive a restart. Each
 * entry holds a SHA-256 hash of the secret the phone was given, never the secret itself. Every
 * change is written to a temporary file that then replaces the register, so a crash mid-write
 * leaves the previous register intact.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeetingControl.Security;

/// <summary>A paired phone: its id, the name it last gave, when it paired and the hash that verifies its secret.</summary>
public sealed record PairedDevice(string DeviceId, string DeviceName, DateTime PairedUtc, byte[] SecretHash)
{
    /// <summary>The SHA-256 of a secret, as kept in the register.</summary>
    internal static byte[] Hash(string secret) => SHA256.HashData(Encoding.UTF8.GetBytes(secret));

    /// <summary>Whether <paramref name="secret"/> is the one handed out to this phone, compared in fixed time.</summary>
    internal bool Verifies(string secret) =>
        CryptographicOperations.FixedTimeEquals(Hash(secret), SecretHash);
}

/// <summary>The paired phones, persisted in a JSON file; a missing file means none are paired.</summary>
public sealed class PairedDeviceStore
{
    private readonly string _file;
    private readonly object _gate = new();
    private readonly List<PairedDevice> _devices;

    /// <summary>Reads the register from <paramref name="file"/>, when it exists.</summary>
    public PairedDeviceStore(string file)
    {
        _file = file;
        _devices = File.Exists(file)
            ? JsonSerializer.Deserialize<List<PairedDevice>>(File.ReadAllText(file)) ?? []
            : [];
    }

    /// <summary>A snapshot of the paired phones, in pairing order.</summary>
    public IReadOnlyList<PairedDevice> Devices
    {
        get { lock (_gate) return _devices.ToArray(); }
    }

    /// <summary>The phone paired under <paramref name="deviceId"/>, or null.</summary>
    internal PairedDevice? Find(string deviceId)
    {
        lock (_gate) return _devices.Find(d => d.DeviceId == deviceId);
    }

    /// <summary>Adds the phone, replacing an earlier entry with the same id, and saves.</summary>
    internal void Put(PairedDevice device)
    {
        lock (_gate)
        {
            int at = _devices.FindIndex(d => d.DeviceId == device.DeviceId);
            if (at >= 0) _devices[at] = device;
            else _devices.Add(device);
            Save();
        }
    }

    /// <summary>Gives a paired phone its new name and saves; the renamed entry, or null when it is gone or unchanged.</summary>
    internal PairedDevice? Rename(string deviceId, string name)
    {
        lock (_gate)
        {
            int at = _devices.FindIndex(d => d.DeviceId == deviceId);
            if (at < 0 || _devices[at].DeviceName == name) return null;
            _devices[at] = _devices[at] with { DeviceName = name };
            Save();
            return _devices[at];
        }
    }

    /// <summary>Removes the phones <paramref name="match"/> selects, saves, and returns their ids.</summary>
    internal List<string> RemoveWhere(Predicate<PairedDevice> match)
    {
        lock (_gate)
        {
            List<string> ids = _devices.FindAll(match).ConvertAll(d => d.DeviceId);
            if (ids.Count == 0) return ids;
            _devices.RemoveAll(match);
            Save();
            return ids;
        }
    }

    private void Save()
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(_file));
        if (folder != null) Directory.CreateDirectory(folder);
        string temp = _file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_devices));
        File.Move(temp, _file, overwrite: true);
    }
}
