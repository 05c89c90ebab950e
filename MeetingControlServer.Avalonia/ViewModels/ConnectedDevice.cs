/*
 * One phone in the Status page's connections list. LastAccess changes while the phone is shown,
 * so it raises a change notification.
 */
using ReactiveUI;

namespace MeetingControlServer.Avalonia.ViewModels;

/// <summary>A connected phone as the Status page shows it.</summary>
public class ConnectedDevice : ReactiveObject
{
    private string _lastAccess = "";

    public string DeviceName { get; init; } = "";
    public string DeviceType { get; init; } = "";
    public DateTime ConnectedAt { get; init; }

    /// <summary>Local time (HH:mm:ss) the phone was last heard from.</summary>
    public string LastAccess
    {
        get => _lastAccess;
        set => this.RaiseAndSetIfChanged(ref _lastAccess, value);
    }

    /// <summary>Picks the Android drawing; every other phone is drawn as an iPhone.</summary>
    public bool IsAndroid => DeviceType.Contains("android", StringComparison.OrdinalIgnoreCase);
    public bool IsIOS => !IsAndroid;
}
