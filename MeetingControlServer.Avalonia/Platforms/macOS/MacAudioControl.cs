/*
 * Reads and sets the default input and output devices through Core Audio: presence, mute, and the
 * output volume as a percentage (the device's volume scalar times 100). A missing device reads as
 * unmuted with volume 0, and setting it does nothing.
 */
using CoreAudio;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>macOS implementation of the microphone and speaker controls.</summary>
public static class MacAudioControl
{
    public static bool HasMicrophone() => AudioHardware.DefaultInputDevice is not null;

    public static bool HasSpeaker() => AudioHardware.DefaultOutputDevice is not null;

    public static bool IsInputMuted() => AudioHardware.DefaultInputDevice?.Mute ?? false;

    public static bool IsOutputMuted() => AudioHardware.DefaultOutputDevice?.Mute ?? false;

    /// <summary>0 to 100.</summary>
    public static int GetOutputVolume() =>
        (int)Math.Round((AudioHardware.DefaultOutputDevice?.VolumeScalar ?? 0) * 100);

    public static void SetInputMuted(bool muted)
    {
        if (AudioHardware.DefaultInputDevice is { } device)
            device.Mute = muted;
    }

    public static void SetOutputMuted(bool muted)
    {
        if (AudioHardware.DefaultOutputDevice is { } device)
            device.Mute = muted;
    }

    /// <summary>Values outside 0 to 100 are clamped.</summary>
    public static void SetOutputVolume(int volume)
    {
        if (AudioHardware.DefaultOutputDevice is { } device)
            device.VolumeScalar = Math.Clamp(volume, 0, 100) / 100f;
    }
}
