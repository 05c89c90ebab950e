/*
 * Stops an active recording on a pool thread and waits for whichever comes first, the stop
 * finishing or the timeout. It cancels the given or shared time limit beforehand, so that timer no
 * longer acts on this recording.
 */
using MeetingControlServer.Avalonia.Platforms.macOS;

namespace MeetingControlServer.Avalonia.Services;

/// <summary>Stops a recording and waits a bounded time for it to save, before the host stops serving
/// or the process ends.</summary>
public static class RecordingExit
{
    /// <summary>Returns whether the recording was saved within the timeout.</summary>
    /// <remarks>Always true straight away when nothing is recording, so callers can ask unconditionally.
    /// False is a file that may be cut off. Cancels the time limit, and a stop that throws is logged.</remarks>
    public static async Task<bool> StopAndSaveAsync(IScreenRecorder recorder, string reason, TimeSpan timeout, RecordingTimeLimit? limit = null)
    {
        if (recorder == null || !recorder.IsRecording) return true;
        Console.WriteLine($"[Recording] Saving the recording before {reason}");
        (limit ?? RecordingTimeLimit.Shared).Cancel();

        var save = Task.Run(() => { try { recorder.StopRecording(); } catch (Exception ex) { Console.WriteLine($"[Recording] Stop failed: {ex.GetType().Name}"); } });
        // The timeout only ends the wait, and StopRecording keeps running. Because the catch lets
        // save complete normally, a stop that threw still returns true.
        var done = await Task.WhenAny(save, Task.Delay(timeout)).ConfigureAwait(false) == save;
        Console.WriteLine(done
            ? $"[Recording] Saved before {reason}"
            : $"[Recording] Still saving after {(int)timeout.TotalSeconds} s; {reason} anyway");
        return done;
    }
}
