/*
 * Declares the host's own id and name and the callbacks it receives about phones. These cover seen
 * and disconnected phones with their DeviceProfile, and activity changes keyed by device id and
 * client name. They also cover a recording being announced, not starting or ending.
 */
using MeetingControl.Helpers;
using MeetingControlProto;

namespace MeetingControlServer.Avalonia.Services;

/// <summary>
/// The host's own identity, and what it is told about the phones.
/// </summary>
public interface IHostIdentity
{
    string DeviceId { get; }
    string DeviceName { get; }

    void NotifyClientSeen(DeviceProfile device);
    void NotifyClientDisconnected(DeviceProfile device);

    /// <summary>A phone changed what it is doing, so the host's UI can show it.</summary>
    void NotifyPhoneActivity(PhoneActivity activity, string deviceId, string clientName);

    /// <summary>Announces that a recording has started.</summary>
    Task AnnounceRecordingAsync(PhoneActivity activity, string clientName);

    /// <summary>A recording the phone asked for did not start.</summary>
    void NotifyRecordingNotStarted(PhoneActivity activity, string clientName);

    /// <summary>The phone's recording ended.</summary>
    void NotifyRecordingEnded();
}
