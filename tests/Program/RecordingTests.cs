/*
 * FakeRecorder keeps only its recording state, counts stops, and can hold StopRecording on a gate.
 * RecordingTimeLimit's Delay is replaced by one that waits until cancelled, so the tests see only
 * the tokens each Start hands out. RecordingExit.StopAndSaveAsync is checked for stopping a
 * recording and cancelling the limit, for returning true at once when idle, and for returning
 * false when the stop outlasts its timeout.
 */
using MeetingControlServer.Avalonia.Platforms.macOS;
using MeetingControlServer.Avalonia.Services;
using Xunit;

namespace MeetingControl.Tests;

/// <summary>A recorder that only keeps its state; StopRecording can be held until the test lets it go (10 s at most).</summary>
sealed class FakeRecorder : IScreenRecorder
{
    public bool IsRecording { get; set; } = true;
    public bool IsRecordingVideo => IsRecording;
    public bool IsRecordingAudio => false;
    public TimeSpan RecordingElapsed => TimeSpan.Zero;
    public event Action<bool>? RecordingStateChanged;
    public Func<string>? RecordingFolderProvider { get; set; }
    /// <summary>
    /// The gate starts open. A test that resets it must set it again, or the held stop waits out
    /// its bound.
    /// </summary>
    public ManualResetEventSlim StopGate { get; } = new(true);
    /// <summary>
    /// Counted with Interlocked.
    /// </summary>
    public int Stops;

    public bool StartRecording(bool video, bool speaker, bool mic, string prefix) => IsRecording = true;

    public bool StopRecording()
    {
        StopGate.Wait(TimeSpan.FromSeconds(10));
        Interlocked.Increment(ref Stops);
        IsRecording = false;
        RecordingStateChanged?.Invoke(false);
        return true;
    }

    /// <summary>
    /// Ends the recording without StopRecording, so Stops stays as it was.
    /// </summary>
    public void StoppedElsewhere() { IsRecording = false; RecordingStateChanged?.Invoke(false); }
}

public class RecordingTests
{
    [Fact]
    public async Task AStopElsewhereOrANewStartCancelsTheTimer()
    {
        var delays = new List<CancellationToken>();
        // Each Start's token is kept in order, and the delay ends only when that token is
        // cancelled.
        var limit = new RecordingTimeLimit { Delay = (_, ct) => { delays.Add(ct); return Task.Delay(Timeout.Infinite, ct); } };
        var first = new FakeRecorder();
        var second = new FakeRecorder();

        limit.Start(first, TimeSpan.FromMinutes(5));
        limit.Start(second, TimeSpan.FromMinutes(5));
        // A second Start cancels the first timer.
        Assert.True(delays[0].IsCancellationRequested);

        second.StoppedElsewhere();
        Assert.True(delays[1].IsCancellationRequested);
        // This gives the cancelled timers time to finish, so the check then shows no stop followed
        // from a cancellation.
        await Task.Delay(50);
        Assert.Equal(0, first.Stops + second.Stops);
    }

    [Fact]
    public async Task ExitSavesAnActiveRecordingAndCancelsTheLimit()
    {
        var recorder = new FakeRecorder();
        var limitToken = CancellationToken.None;
        var limit = new RecordingTimeLimit { Delay = (_, ct) => { limitToken = ct; return Task.Delay(Timeout.Infinite, ct); } };
        limit.Start(recorder, TimeSpan.FromMinutes(5));

        // An active recording is stopped once and the limit's token is cancelled.
        Assert.True(await RecordingExit.StopAndSaveAsync(recorder, "quitting", TimeSpan.FromSeconds(5), limit));
        Assert.Equal(1, recorder.Stops);
        Assert.True(limitToken.IsCancellationRequested);

        // Nothing recording: true at once, no stop.
        Assert.True(await RecordingExit.StopAndSaveAsync(recorder, "quitting", TimeSpan.FromSeconds(5), limit));
        // The second call finds IsRecording false, so no further stop happens.
        Assert.Equal(1, recorder.Stops);
    }

    [Fact]
    public async Task ExitGivesUpWaitingOnAStopThatTakesTooLong()
    {
        var recorder = new FakeRecorder();
        // Closing the gate blocks StopRecording, so the 50 ms wait runs out and StopAndSaveAsync
        // returns false. The gate is then set so the blocked stop can finish.
        recorder.StopGate.Reset();
        Assert.False(await RecordingExit.StopAndSaveAsync(recorder, "sleep", TimeSpan.FromMilliseconds(50), new RecordingTimeLimit()));
        recorder.StopGate.Set();
    }
}
