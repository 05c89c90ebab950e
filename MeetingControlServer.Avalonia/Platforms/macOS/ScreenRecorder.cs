/*
 * Where the app's one screen recorder is found: the recorder registers itself as Current when it
 * is made, and the quit, sleep and service code read it from here.
 */
namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>The application-wide recorder.</summary>
public static class ScreenRecorder
{
    /// <summary>The recorder made last, null before any.</summary>
    public static IScreenRecorder? Current { get; set; }

    /// <summary>Makes the ScreenCaptureKit recorder, which becomes Current.</summary>
    public static IScreenRecorder Create() => new ScreenCaptureKitRecorder();
}
