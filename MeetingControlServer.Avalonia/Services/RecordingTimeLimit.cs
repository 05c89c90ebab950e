/*
 * Arms one timer per Start that stops the recorder once the limit passes, unless the timer is
 * cancelled first. Only the newest timer sits in _current, guarded by _lock. Start subscribes to
 * RecordingStateChanged so that a stop from elsewhere cancels its timer, and RunAsync always
 * unsubscribes when it ends.
 */
namespace MeetingControlServer.Avalonia.Services;

/// <summary>Stops a recording that has run the length asked for, rather than filling the disk.</summary>
/// <remarks>A new Start cancels the previous timer, and the timer is cancelled as soon as the
/// recorder reports that it stopped.</remarks>
public sealed class RecordingTimeLimit
{
    CancellationTokenSource? _current;
    readonly object _lock = new();

    /// <summary>Just Task.Delay in production; a seam so the timeout is tested without an hour.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    /// <summary>The instance used when a caller passes none.</summary>
    public static RecordingTimeLimit Shared { get; } = new();

    public void Start(MeetingControlServer.Avalonia.Platforms.macOS.IScreenRecorder recorder, TimeSpan limit)
    {
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            _current?.Cancel();
            _current = cts;
        }
        // A stop from anywhere else cancels the timer.
        Action<bool> onState = recording => { if (!recording) cts.Cancel(); };
        recorder.RecordingStateChanged += onState;
        // Not awaited: Start returns at once and the timer runs in the background.
        RunAsync(recorder, limit, cts, onState);
    }

    public void Cancel()
    {
        lock (_lock) { _current?.Cancel(); _current = null; }
    }

    async Task RunAsync(MeetingControlServer.Avalonia.Platforms.macOS.IScreenRecorder recorder, TimeSpan limit,
        CancellationTokenSource cts, Action<bool> onState)
    {
        try
        {
            await Delay(limit, cts.Token).ConfigureAwait(false);
            if (!cts.IsCancellationRequested && recorder.IsRecording)
            {
                // Example: a limit of 1 h 30 min 30 s logs 90 min 30 s. TotalMinutes is 90.5 and
                // is truncated, and Seconds gives the seconds part.
                Console.WriteLine($"[Recording] Stopped after {(int)limit.TotalMinutes} min {limit.Seconds} s (the length the phone asked for)");
                recorder.StopRecording();
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            recorder.RecordingStateChanged -= onState;
            // Clear only this timer's own slot. When Start A is replaced by B, A's cancelled
            // finally leaves B in place.
            lock (_lock) { if (ReferenceEquals(_current, cts)) _current = null; }
        }
    }
}
