/*
 * Checks the notices PhoneActivityTracker raises for what a phone does on this computer. It checks
 * which activity a recording request maps to. It also checks that the announce, start, end and
 * failure steps each give their own titled notice, once each.
 */
using MeetingControl.Helpers;
using MeetingControlProto;
using Xunit;

namespace MeetingControl.Tests.Helpers;

public class PhoneActivityTrackerTests
{
    private readonly PhoneActivityTracker _tracker = new();
    private readonly List<string> _notices = new();

    /// <summary>
    /// Collects each notice as "title: text" under a lock, so the assertions see them in the order
    /// raised.
    /// </summary>
    public PhoneActivityTrackerTests()
        => _tracker.Notice += (title, text) => { lock (_notices) _notices.Add($"{title}: {text}"); };

    [Fact]
    public void Recording_IsAnnouncedStartedAndEndedOnce()
    {
        // A request with video capture counts as a screen share.
        var activity = PhoneActivityNotice.For(new StartRecordingRequest { EnableVideoCapture = true });
        Assert.Equal(PhoneActivity.ScreenShare, activity);

        _tracker.Announce(activity, "Ana's iPhone");
        // Started is called twice and RecordingEnded twice, yet only one started notice and one
        // stopped notice are expected.
        _tracker.Started(activity, "a", "Ana's iPhone", arrestsClient: true);
        _tracker.Started(activity, "a", "Ana's iPhone", arrestsClient: true);
        _tracker.RecordingEnded();
        _tracker.RecordingEnded();

        Assert.Equal(new[]
        {
            "Screen recording: Ana's iPhone will start recording this screen.",
            "Screen recording: Ana's iPhone is recording this screen.",
            "Screen recording: Ana's iPhone stopped recording this screen.",
        }, _notices);
    }

    [Fact]
    public void NotStarted_NamesTheActivity()
    {
        var activity = PhoneActivityNotice.For(new StartRecordingRequest { EnableMicrophoneCapture = true });
        // With an empty device name, the notice speaks of a phone in general.
        _tracker.NotStarted(activity, "");
        Assert.Equal("Audio recording: A phone could not start recording audio.", Assert.Single(_notices));
    }
}
