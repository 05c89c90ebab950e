/*
 * One row of the Settings page's paired phones list, with its own Remove command.
 */
using System.Reactive;
using ReactiveUI;

namespace MeetingControlServer.Avalonia.ViewModels;

/// <summary>A paired phone as the Settings page shows it.</summary>
public class PairedDeviceItem
{
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";

    /// <summary>The line under the name, e.g. when it was paired.</summary>
    public string Detail { get; init; } = "";

    /// <summary>Asks, then revokes this phone.</summary>
    public ReactiveCommand<Unit, Unit>? RemoveCommand { get; init; }
}
