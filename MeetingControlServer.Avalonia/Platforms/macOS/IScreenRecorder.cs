/*
 * The contract the recording services rely on. RecordingExit and RecordingTimeLimit read
 * IsRecording and call StopRecording. RecordingTimeLimit also subscribes to RecordingStateChanged
 * to learn of stops made elsewhere.
 */
namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>
/// Minimal interface for in-house screen recording.
/// </summary>
public interface IScreenRecorder
{
    bool IsRecording { get; }

    bool IsRecordingVideo { get; }

    bool IsRecordingAudio { get; }

    TimeSpan RecordingElapsed { get; }

    /// <summary>
    /// Raised when recording state changes (start/stop).
    /// The argument is true if recording started, false if stopped.
    /// </summary>
    event Action<bool>? RecordingStateChanged;

    /// <summary>
    /// Called before a new recording starts to obtain the destination folder path.
    /// </summary>
    Func<string>? RecordingFolderProvider { get; set; }

    bool StartRecording(bool enableVideoCapture, bool enableSpeakerCapture, bool enableMicrophoneCapture, string fileNamePrefix);

    /// <summary>
    /// RecordingExit runs this on a pool thread and may stop waiting before it returns.
    /// </summary>
    bool StopRecording();
}
