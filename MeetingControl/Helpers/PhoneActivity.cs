/*
 * What a paired phone can be doing on this Mac that the person at it should be told about.
 */
namespace MeetingControl.Helpers;

/// <summary>An activity of a phone that the host gives notices about.</summary>
public enum PhoneActivity
{
    /// <summary>The phone listens to the meeting audio.</summary>
    Stream,

    /// <summary>The phone records this screen (a video recording).</summary>
    ScreenShare,

    /// <summary>The phone records audio only.</summary>
    AudioRecording,
}
