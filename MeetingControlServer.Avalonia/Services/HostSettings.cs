/*
 * The host's own settings, kept as one JSON file (settings.json) in the MeetingControlServer folder
 * of the user's application data. The file is read on first use; every change writes it again. The
 * device id is made the first time it is asked for and kept from then on.
 */
using System.Text.Json;

namespace MeetingControlServer.Avalonia.Services;

/// <summary>Settings that last from run to run; safe to use from any thread.</summary>
public static class HostSettings
{
    /// <summary>What the file holds.</summary>
    private sealed class Values
    {
        public string? DeviceId { get; set; }
        public int HighlighterDurationSeconds { get; set; } = 15;
        public string? ScreenshotFolder { get; set; }
        public string? RecordingFolder { get; set; }
        public string? TermsAgreed { get; set; }
        public bool AskedStartAtLogin { get; set; }
    }

    private static readonly object _gate = new object();
    private static Values? _values;

    /// <summary>The MeetingControlServer folder of the user's application data, where the host keeps its files.</summary>
    internal static string Folder => Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "MeetingControlServer");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>This computer's id towards the phones, made once.</summary>
    public static string DeviceId
    {
        get
        {
            lock (_gate)
            {
                var values = Load();
                if (string.IsNullOrEmpty(values.DeviceId))
                {
                    values.DeviceId = Guid.NewGuid().ToString();
                    Save();
                }
                return values.DeviceId;
            }
        }
    }

    /// <summary>Seconds before the highlighter closes by itself; 15 until set.</summary>
    public static int HighlighterDurationSeconds
    {
        get => Read(v => v.HighlighterDurationSeconds);
        set => Write(v => v.HighlighterDurationSeconds = value);
    }

    /// <summary>The folder the user picked for screenshots, null when none was picked.</summary>
    public static string? ScreenshotFolder
    {
        get => Read(v => v.ScreenshotFolder);
        set => Write(v => v.ScreenshotFolder = value);
    }

    /// <summary>The folder the user picked for recordings, null when none was picked.</summary>
    public static string? RecordingFolder
    {
        get => Read(v => v.RecordingFolder);
        set => Write(v => v.RecordingFolder = value);
    }

    /// <summary>The Terms of Use acceptance record, null until the user agreed.</summary>
    public static string? TermsAgreed
    {
        get => Read(v => v.TermsAgreed);
        set => Write(v => v.TermsAgreed = value);
    }

    /// <summary>True once the start-at-login question has been asked.</summary>
    public static bool AskedStartAtLogin
    {
        get => Read(v => v.AskedStartAtLogin);
        set => Write(v => v.AskedStartAtLogin = value);
    }

    private static T Read<T>(Func<Values, T> get)
    {
        lock (_gate) return get(Load());
    }

    private static void Write(Action<Values> set)
    {
        lock (_gate)
        {
            set(Load());
            Save();
        }
    }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    private static Values Load()
    {
        if (_values != null) return _values;
        try
        {
            if (File.Exists(FilePath))
                _values = JsonSerializer.Deserialize<Values>(File.ReadAllText(FilePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Console.WriteLine($"[HostSettings] Could not read {FilePath}: {ex.Message}");
        }
        return _values ??= new Values();
    }

    /// <summary>A write that fails is logged; the value still holds for this run.</summary>
    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_values));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[HostSettings] Could not write {FilePath}: {ex.Message}");
        }
    }
}
