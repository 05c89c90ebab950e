/*
 * Turns what phones do into notices (title, text) for the host's UI. Recordings are reported by
 * the recording RPC (announced, started or not, ended); listening to the meeting audio is seen on
 * the audio hub. Each activity of a phone is reported started once until it ends, however many
 * routes report it.
 */
using MeetingControl.Audio;

namespace MeetingControl.Helpers;

/// <summary>Raises a notice for each change in what the phones are doing.</summary>
public sealed class PhoneActivityTracker
{
    private readonly object _gate = new();
    private readonly HashSet<(string DeviceId, PhoneActivity Activity)> _active = new();
    /// <summary>The recording running now, ended by RecordingEnded.</summary>
    private (string DeviceId, PhoneActivity Activity, string ClientName)? _recording;

    /// <summary>A notice to show: (title, text).</summary>
    public event Action<string, string>? Notice;

    /// <summary>The activity is about to begin.</summary>
    public void Announce(PhoneActivity activity, string clientName)
        => Raise(PhoneActivityNotice.Announcing(activity, clientName));

    /// <summary>
    /// The activity began. With <paramref name="arrestsClient"/> it is the phone's recording and
    /// lasts until RecordingEnded; otherwise it lasts until its stream ends.
    /// </summary>
    public void Started(PhoneActivity activity, string deviceId, string clientName, bool arrestsClient)
    {
        lock (_gate)
        {
            if (!_active.Add((deviceId, activity)))
                return;
            if (arrestsClient)
                _recording = (deviceId, activity, clientName);
        }
        Raise(PhoneActivityNotice.Started(activity, clientName));
    }

    /// <summary>The activity the phone asked for did not begin.</summary>
    public void NotStarted(PhoneActivity activity, string clientName)
        => Raise(PhoneActivityNotice.NotStarted(activity, clientName));

    /// <summary>The recording that Started reported has ended; nothing when none is running.</summary>
    public void RecordingEnded()
    {
        (string DeviceId, PhoneActivity Activity, string ClientName)? ended;
        lock (_gate)
        {
            ended = _recording;
            _recording = null;
            if (ended is { } e)
                _active.Remove((e.DeviceId, e.Activity));
        }
        if (ended is { } r)
            Raise(PhoneActivityNotice.Ended(r.Activity, r.ClientName));
    }

    /// <summary>Gives the Stream notices for the phones that start and stop listening on the hub.</summary>
    public void Watch(MeetingAudioHub hub) => hub.StreamingChanged += (deviceId, name, on) =>
    {
        if (on)
        {
            Started(PhoneActivity.Stream, deviceId, name, arrestsClient: false);
            return;
        }
        bool ended;
        lock (_gate)
            ended = _active.Remove((deviceId, PhoneActivity.Stream));
        if (ended)
            Raise(PhoneActivityNotice.Ended(PhoneActivity.Stream, name));
    };

    private void Raise((string Title, string Text) notice) => Notice?.Invoke(notice.Title, notice.Text);
}
