/*
 * Tells the window when the computer's reachable addresses change (Wi-Fi joined or left, cable
 * plugged in), so the pairing QR code is redrawn with the new address.
 */
using System.Net.NetworkInformation;

namespace MeetingControl.Services;

/// <summary>Raises Changed when the address list differs from the last one seen.</summary>
public sealed class AddressWatcher
{
    readonly Func<IEnumerable<string>> _addresses;
    readonly object _gate = new();
    List<string> _last = [];

    public AddressWatcher(Func<IEnumerable<string>> addresses)
    {
        _addresses = addresses;
    }

    /// <summary>The new list; raised on the thread the network event arrives on.</summary>
    public event Action<IReadOnlyList<string>>? Changed;

    /// <summary>Takes the current list and starts listening for network address changes.</summary>
    public void Start()
    {
        lock (_gate) _last = _addresses().ToList();
        NetworkChange.NetworkAddressChanged += (_, _) => Check();
        NetworkChange.NetworkAvailabilityChanged += (_, _) => Check();
    }

    void Check()
    {
        List<string> now;
        lock (_gate)
        {
            now = _addresses().ToList();
            if (now.SequenceEqual(_last)) return;
            _last = now;
        }
        Changed?.Invoke(now);
    }
}
