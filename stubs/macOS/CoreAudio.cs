/*
 * Stands in for macOS's Core Audio hardware objects: one default input and one default output
 * device, held in memory, each with its mute switch and volume (a scalar from 0 to 1).
 */
namespace CoreAudio;

/// <summary>An audio device's mute and volume.</summary>
public class AudioDevice
{
    private float _volume = 0.5f;

    public bool Mute { get; set; }

    /// <summary>The volume scalar, kept between 0 and 1.</summary>
    public float VolumeScalar { get => _volume; set => _volume = Math.Clamp(value, 0f, 1f); }
}

/// <summary>The system's default devices; null where the machine has none (never here).</summary>
public static class AudioHardware
{
    public static AudioDevice? DefaultInputDevice { get; } = new();

    public static AudioDevice? DefaultOutputDevice { get; } = new();
}
