/*
 * Records the first display through one ScreenCaptureKit stream, with an SCRecordingOutput
 * attached to that stream to write the file. StartRecording checks its inputs, resolves the folder
 * and file name, then runs the video or audio start path through StartRecordingOutputAsync and
 * blocks for up to 8 seconds. The mode flags, the stopwatch and RecordingStateChanged(true) are
 * set only after capture has really started. StopRecording stops the stream, converts the
 * temporary .mov to .m4a in audio-only mode, then calls Cleanup, which clears all state and raises
 * RecordingStateChanged(false). Both delegates send unexpected stops and failures to
 * OnStreamStopped. Only one recording can run at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AVFoundation;
using CoreMedia;
using Foundation;
using ScreenCaptureKit;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>
/// macOS screen/audio recorder built on ScreenCaptureKit (the only path that can
/// capture system audio) — content filter + audio flags on <see cref="SCStream"/>,
/// then an <see cref="SCRecordingOutput"/> on the same stream to write the file.
///
/// Video and audio are two different output modes and the stopwatch (and the Stop
/// button) treats them as the same operation, so the recorder has to deliver the
/// same promise for both: start, capture, stop, producing a file.
///
/// Video goes straight into a .mp4. Audio-only records a QuickTime
/// container to a temp .mov and then exports it to a real .m4a through AVAssetExportSession.
/// </summary>
public class ScreenCaptureKitRecorder : IScreenRecorder
{
    /// <summary>
    /// A non-null value means a stream exists. StopRecording uses it to decide whether there is
    /// anything to stop, and OnStreamStopped uses it to decide whether the callback still matters.
    /// </summary>
    private SCStream? _stream;
    private SCRecordingOutput? _recordingOutput;

    // ScreenCaptureKit's completion handlers are void Actions, so the consuming
    // calls get wrapped in Task-based helpers to await them. Holding strong
    // references to the delegate objects and the SCStream keeps them alive
    // for the lifetime of the recording.
    private StreamDelegate? _streamDelegate;
    private RecordingDelegate? _recordingDelegate;
    // Where the audio-only .mov is being written, and where the exported .m4a goes.
    private string? _audioTempMovPath;
    /// <summary>
    /// Set by StartRecording only in audio-only mode, then copied by StopRecording before Cleanup
    /// clears them.
    /// </summary>
    private string? _audioFinalPath;

    /// <summary>
    /// The two flags never both hold: each start path sets one and clears the other. They are
    /// raised only after StartCapture succeeds, which is what StartRecording's IsRecording check
    /// after the wait relies on.
    /// </summary>
    private bool _isRecordingVideo;
    private bool _isRecordingAudio;

    public bool IsRecording => _isRecordingVideo || _isRecordingAudio;

    public bool IsRecordingVideo => _isRecordingVideo;

    public bool IsRecordingAudio => _isRecordingAudio;

    /// <summary>
    /// Raised with true after a successful start and with false from Cleanup, whether after a stop,
    /// an unexpected stream stop or a recording failure. A failed start never raises it.
    /// </summary>
    public event Action<bool>? RecordingStateChanged;

    /// <summary>
    /// Folder to save recordings into. Owned by the platform-agnostic state, so it
    /// must be wired before recording starts. When unset,
    /// <see cref="ResolveOutputFolder"/> falls back to a default location.
    /// </summary>
    public Func<string?>? RecordingFolderProvider { get; set; }

    /// <summary>
    /// Cleanup does not stop the stopwatch, so it is the mode flags that make this read zero
    /// between recordings. Restart at each start resets the count.
    /// </summary>
    public TimeSpan RecordingElapsed => IsRecording ? _recordingClock.Elapsed : TimeSpan.Zero;
    private readonly Stopwatch _recordingClock = new();

    public ScreenCaptureKitRecorder()
    {
        // Register as the application-wide recorder so the UI's screen/audio
        // toggles drive this instance.
        ScreenRecorder.Current = this;
    }

    /// <summary>
    /// Starts real system capture. macOS does all the capturing natively.
    ///
    /// Video mode records the full display into a .mp4; audio mode records
    /// audio-only into a .m4a (ScreenCaptureKit has no standalone audio output). Both
    /// can request system audio (speakers) and/or the default microphone.
    /// </summary>
    public bool StartRecording(bool enableVideoCapture, bool enableSpeakerCapture, bool enableMicrophoneCapture, string fileNamePrefix)
    {
        // Both early refusals return before any folder or field is touched and without raising the
        // state event.
        if (IsRecording)
        {
            Console.WriteLine("[ScreenCaptureKitRecorder] A recording is already in progress.");
            return false;
        }

        // A video request with neither audio source still passes; only audio-only mode needs a
        // speaker or microphone source.
        if (!enableVideoCapture && !enableSpeakerCapture && !enableMicrophoneCapture)
        {
            Console.WriteLine("[ScreenCaptureKitRecorder] Nothing requested to capture.");
            return false;
        }

        var folder = ResolveOutputFolder();
        try
        {
            // Succeeds when the folder already exists and also creates any missing parent folders.
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScreenCaptureKitRecorder] Cannot create output folder '{folder}': {ex.Message}");
            return false;
        }

        // For example, a blank prefix with video on gives "VideoRecording-" plus the local time in
        // yyyy-MM-dd_HH-mm-ss form plus ".mp4". The name has one-second resolution.
        var name = string.IsNullOrWhiteSpace(fileNamePrefix)
            ? (enableVideoCapture ? "VideoRecording" : "AudioRecording")
            : fileNamePrefix;
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

        try
        {
            Task<bool> startTask;
            if (enableVideoCapture)
            {
                startTask = Task.Run(() => StartVideoAsync(Path.Combine(folder, $"{name}-{stamp}.mp4"), enableSpeakerCapture, enableMicrophoneCapture));
            }
            else
            {
                // Audio-only: record a QuickTime container into a temp .mov
                // and then export it to a real .m4a via AVAssetExportSession.
                _audioFinalPath = Path.Combine(folder, $"{name}-{stamp}.m4a");
                // ChangeExtension turns "name-stamp.m4a" into "name-stamp.rec.mov" in the same
                // folder, so the temporary file sits beside its final output.
                _audioTempMovPath = Path.ChangeExtension(_audioFinalPath, "rec.mov");
                startTask = Task.Run(() => StartAudioAsync(_audioTempMovPath, enableSpeakerCapture, enableMicrophoneCapture));
            }

            // The recording setup spans several async ScreenCaptureKit calls, run on the pool so
            // they never resume on a calling UI thread that is blocked here. Wait with a ceiling
            // so a call that never completes can't hang the calling thread forever.
            if (!startTask.Wait(TimeSpan.FromSeconds(8)) || !IsRecording)
            {
                // Reached in two cases: the 8-second wait ran out, or the start task finished
                // without setting a mode flag (no display, AddRecordingOutput refused, or
                // StartCapture reported an error).
                Console.WriteLine("[ScreenCaptureKitRecorder] Recording did not start within the timeout.");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // An exception thrown inside the start task reaches here through Wait, as do errors
            // from building the paths.
            Console.WriteLine($"[ScreenCaptureKitRecorder] Error starting recording: {ex.Message}");
            return false;
        }
    }

    private async Task<bool> StartVideoAsync(string outputPath, bool captureSystemAudio, bool captureMicrophone)
    {
        // full=true gives frames the size of the display with the cursor shown. On false, no flag,
        // stopwatch or event changes.
        var started = await StartRecordingOutputAsync(outputPath, AVFileTypes.Mpeg4, true, captureSystemAudio, captureMicrophone);
        if (started)
        {
            _isRecordingVideo = true;
            _isRecordingAudio = false;
            _recordingClock.Restart();
            RecordingStateChanged?.Invoke(true);
            Console.WriteLine($"[ScreenCaptureKitRecorder] Recording started -> {outputPath}");
        }
        return started;
    }

    private async Task<bool> StartAudioAsync(string tempMovPath, bool captureSystemAudio, bool captureMicrophone)
    {
        // QuickTime .mov holds audio-only fine (just an audio track).
        var started = await StartRecordingOutputAsync(tempMovPath, AVFileTypes.QuickTimeMovie, false, captureSystemAudio, captureMicrophone);
        if (started)
        {
            _isRecordingVideo = false;
            _isRecordingAudio = true;
            _recordingClock.Restart();
            RecordingStateChanged?.Invoke(true);
            Console.WriteLine($"[ScreenCaptureKitRecorder] Audio recording started -> {_audioFinalPath} (via {tempMovPath})");
        }
        return started;
    }

    /// <summary>
    /// Shared start path for video and audio-only recordings: one content filter over
    /// a display, one stream configuration (a small 100x100 video when not in video mode
    /// to shrink capture cost, audio and microphone toggles), and an
    /// <see cref="SCRecordingOutput"/> attached to the SAME stream so the file is
    /// written natively.
    /// </summary>
    private async Task<bool> StartRecordingOutputAsync(
        string filePath,
        AVFileTypes fileType,
        bool full,
        bool captureSystemAudio,
        bool captureMicrophone)
    {
        // Wait for shareable content (async) instead of blocking on it.
        var content = await SCShareableContent.GetShareableContentAsync();
        // Only the first display in the shareable list is captured; other monitors are not
        // recorded.
        var display = content.Displays.FirstOrDefault();
        if (display is null)
        {
            Console.WriteLine("[ScreenCaptureKitRecorder] No display available to capture.");
            return false;
        }

        var filter = new SCContentFilter(display, Array.Empty<SCWindow>(), SCContentFilterOption.Exclude);
        // In audio mode the frame is 100x100. In video mode it takes the display's reported size.
        // MinimumFrameInterval of 1/30 s caps delivery at 30 frames per second.
        var config = new SCStreamConfiguration
        {
            // A small throwaway video output when recording audio only, to shrink
            // capture cost; only video mode gets the full-size frame.
            Width = full ? (nuint)display.Width : 100,
            Height = full ? (nuint)display.Height : 100,
            MinimumFrameInterval = new CMTime(1, 30),
            ShowsCursor = full
        };
        // System audio (speakers/meetings) and, optionally, the microphone.
        config.CapturesAudio = captureSystemAudio;
        // Keeps this app's own sounds out of the system-audio track.
        config.ExcludesCurrentProcessAudio = true;
        config.CaptureMicrophone = captureMicrophone;

        // Both delegates are kept in fields so they stay referenced while the stream runs; each
        // calls back into this recorder.
        _streamDelegate = new StreamDelegate(this);
        _stream = new SCStream(filter, config, _streamDelegate);

        // Attach the file recording to the SAME stream.
        var outputConfig = new SCRecordingOutputConfiguration
        {
            OutputUrl = NSUrl.FromFilename(filePath),
            OutputFileType = fileType
        };
        _recordingDelegate = new RecordingDelegate(this);
        _recordingOutput = new SCRecordingOutput(outputConfig, _recordingDelegate);
        // On refusal the stream and output references are dropped. The mode flags were never set,
        // so IsRecording stays false and StopRecording finds nothing to stop.
        if (!_stream.AddRecordingOutput(_recordingOutput, out var outputError))
        {
            Console.WriteLine($"[ScreenCaptureKitRecorder] AddRecordingOutput failed: {outputError?.LocalizedDescription}");
            _stream = null;
            _recordingOutput = null;
            return false;
        }

        // StartCapture fires its completion handler once on success or
        // failure; bridge it to a Task so we can await instead of blocking.
        var startTcs = new TaskCompletionSource<bool>();
        _stream.StartCapture(err =>
        {
            if (err is not null)
                Console.WriteLine($"[ScreenCaptureKitRecorder] StartCapture error: {err.LocalizedDescription}");
            // TrySetResult ignores any second call, and the result is true only when no error was
            // passed.
            startTcs.TrySetResult(err is null);
        });
        if (!await startTcs.Task)
        {
            // Clearing the references here makes a later StopRecording return at once, and keeps
            // OnStreamStopped from acting on this stream.
            _stream = null;
            _recordingOutput = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Always returns true, including when nothing was recording or stopping failed; the outcome
    /// only shows in the console log and the state event.
    /// </summary>
    public bool StopRecording()
    {
        var stream = _stream;
        if (stream is null)
            return true;

        // Copied locally because Cleanup clears the fields, and OnStreamStopped can run Cleanup if
        // a delegate callback arrives while StopCapture is pending.
        var wasRecordingAudio = _isRecordingAudio;
        var tempMov = _audioTempMovPath;
        var finalM4a = _audioFinalPath;

        try
        {
            // StopCapture's completion handler fires once on success or failure;
            // wait on it with a ceiling.
            var stopTcs = new TaskCompletionSource<bool>();
            stream.StopCapture(err =>
            {
                if (err is not null)
                    Console.WriteLine($"[ScreenCaptureKitRecorder] StopCapture error: {err.LocalizedDescription}");
                // The stop counts as finished even when an error is passed; the error is only
                // logged.
                stopTcs.TrySetResult(true);
            });
            // The result of Wait is ignored: if no callback arrives within 8 seconds, export and
            // Cleanup go ahead anyway.
            stopTcs.Task.Wait(TimeSpan.FromSeconds(8));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScreenCaptureKitRecorder] Error stopping recording: {ex.Message}");
        }
        finally
        {
            // Audio-only: export the temp .mov QuickTime container into a proper
            // .m4a via AVAssetExportSession. Without it only a .mov stub ever reaches
            // disk. Cleanup resets flags and notifies subscribers.
            if (wasRecordingAudio && tempMov is not null && finalM4a is not null)
                ExportAudio(tempMov, finalM4a);
            // Export runs before Cleanup, so RecordingStateChanged(false) fires only after the
            // .m4a is written or the export gives up, up to 20 seconds later. Cleanup runs even
            // when StopCapture threw.
            Cleanup();
        }

        return true;
    }

    /// <summary>
    /// Re-encodes the audio that <see cref="SCRecordingOutput"/> wrote into a QuickTime
    /// .mov at <paramref name="movPath"/> into an .m4a (Apple M4A preset) at
    /// <paramref name="m4aPath"/> via AVAssetExportSession, then deletes the temp .mov.
    /// Blocks (bounded) until the export finishes.
    /// </summary>
    private static void ExportAudio(string movPath, string m4aPath)
    {
        try
        {
            // A missing .mov ends the export here; the finally block then has nothing to delete.
            if (!File.Exists(movPath))
            {
                Console.WriteLine($"[ScreenCaptureKitRecorder] temp recording missing: {movPath}");
                return;
            }

            // A file already at the target is removed first, because an export session fails when
            // its output file exists.
            if (File.Exists(m4aPath))
                File.Delete(m4aPath);

            var asset = AVAsset.FromUrl(NSUrl.FromFilename(movPath));
            var export = new AVAssetExportSession(asset, "AVAssetExportPresetAppleM4A")
            {
                OutputUrl = NSUrl.FromFilename(m4aPath),
                OutputFileType = AVFileTypesExtensions.GetConstant(AVFileTypes.AppleM4a)!,
            };

            var tcs = new TaskCompletionSource<bool>();
            // The completion handler fires on every end state, so it only signals that the export
            // ended; the outcome is read from Status below.
            export.ExportAsynchronously(() => tcs.TrySetResult(true));
            // After 20 seconds without completion, Status is not Completed, so the else branch
            // logs whatever state the session is in.
            tcs.Task.Wait(TimeSpan.FromSeconds(20));

            if (export.Status == AVAssetExportSessionStatus.Completed)
                Console.WriteLine($"[ScreenCaptureKitRecorder] Audio exported -> {m4aPath}");
            else
                Console.WriteLine($"[ScreenCaptureKitRecorder] Audio export status={export.Status} err={export.Error?.LocalizedDescription}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScreenCaptureKitRecorder] Error exporting audio: {ex.Message}");
        }
        finally
        {
            try
            {
                // The temporary .mov is deleted in every outcome, failed export included. The
                // empty catch keeps a deletion error from reaching StopRecording.
                if (File.Exists(movPath))
                    File.Delete(movPath);
            }
            catch { }
        }
    }

    /// <summary>
    /// Resets every field a start sets and then raises RecordingStateChanged(false). Both
    /// StopRecording and OnStreamStopped end here.
    /// </summary>
    private void Cleanup()
    {
        _stream = null;
        _recordingOutput = null;
        _streamDelegate = null;
        _recordingDelegate = null;
        _audioTempMovPath = null;
        _audioFinalPath = null;
        _isRecordingVideo = false;
        _isRecordingAudio = false;
        RecordingStateChanged?.Invoke(false);
    }

    /// <summary>
    /// Reached from both delegates, when the stream stops on its own or the file output fails.
    /// </summary>
    private void OnStreamStopped(NSError? error)
    {
        // Only act when we weren't the one who stopped.
        if (_stream is null)
            return;

        if (error is not null)
            Console.WriteLine($"[ScreenCaptureKitRecorder] Stream stopped with error: {error.LocalizedDescription}");

        // Cleanup clears _stream, so a later StopRecording returns at once and a second callback
        // is ignored.
        Cleanup();
    }

    // --- Foundation-backed delegates -------------------------------------
    // ISCStreamDelegate / ISCRecordingOutputDelegate callbacks are bound to
    // Objective-C selectors through [Export] on NSObject subclasses.

    internal sealed class StreamDelegate : NSObject, ISCStreamDelegate
    {
        private readonly ScreenCaptureKitRecorder _owner;

        public StreamDelegate(ScreenCaptureKitRecorder owner) => _owner = owner;

        /// <summary>
        /// The selector string must match ScreenCaptureKit's delegate method exactly, or the
        /// callback never reaches this method.
        /// </summary>
        [Export("stream:didStopWithError:")]
        public void DidStop(SCStream stream, NSError error) => _owner.OnStreamStopped(error);
    }

    internal sealed class RecordingDelegate : NSObject, ISCRecordingOutputDelegate
    {
        private readonly ScreenCaptureKitRecorder _owner;

        public RecordingDelegate(ScreenCaptureKitRecorder owner) => _owner = owner;

        [Export("recordingOutput:didFailWithError:")]
        public void DidFail(SCRecordingOutput recordingOutput, NSError error)
        {
            Console.WriteLine($"[ScreenCaptureKitRecorder] Recording failed: {error.LocalizedDescription}");
            // A file-output failure is handled like a stream stop: state is reset and subscribers
            // hear false.
            _owner.OnStreamStopped(error);
        }
    }

    /// <summary>
    /// Folder where a recording should be written.
    ///
    /// Preferred source is the app-wide recording folder held by the
    /// platform-agnostic state via <see cref="RecordingFolderProvider"/>. When that
    /// is unwired or empty, falls back to a Recordings folder under Documents in
    /// the HOME directory rather than failing.
    /// </summary>
    private string ResolveOutputFolder()
    {
        // The provider is called at every start, so a folder change applies to the next recording.
        // A null, empty or whitespace value counts as unset, and with HOME also unset the path
        // becomes /tmp/Documents/Recordings.
        var configured = RecordingFolderProvider?.Invoke();
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;

        // Fallback: HOME/Documents/Recordings (or /tmp when HOME is unset).
        return Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/tmp", "Documents", "Recordings");
    }
}
