/*
 * The notices about a phone's activity: which activity a recording request is, how long the
 * announcement stays up before a recording begins, and the title and text of each notice.
 */
using MeetingControlProto;

namespace MeetingControl.Helpers;

/// <summary>Picks the activity of a recording request and words its notices.</summary>
public static class PhoneActivityNotice
{
    /// <summary>How long the announcement stays up before capture begins.</summary>
    public static TimeSpan BeforeRecording { get; } = TimeSpan.FromSeconds(3);

    /// <summary>A recording with video records the screen; one without records audio only.</summary>
    public static PhoneActivity For(StartRecordingRequest request)
        => request.EnableVideoCapture ? PhoneActivity.ScreenShare : PhoneActivity.AudioRecording;

    /// <summary>The activity is about to begin.</summary>
    public static (string Title, string Text) Announcing(PhoneActivity activity, string clientName)
        => (Title(activity), $"{Who(clientName)} will start {What(activity)}.");

    /// <summary>The activity has begun.</summary>
    public static (string Title, string Text) Started(PhoneActivity activity, string clientName)
        => (Title(activity), $"{Who(clientName)} is {What(activity)}.");

    /// <summary>The activity the phone asked for did not begin.</summary>
    public static (string Title, string Text) NotStarted(PhoneActivity activity, string clientName)
        => (Title(activity), $"{Who(clientName)} could not start {What(activity)}.");

    /// <summary>The activity is over.</summary>
    public static (string Title, string Text) Ended(PhoneActivity activity, string clientName)
        => (Title(activity), $"{Who(clientName)} stopped {What(activity)}.");

    private static string Title(PhoneActivity activity) => activity switch
    {
        PhoneActivity.Stream => "Meeting audio",
        PhoneActivity.ScreenShare => "Screen recording",
        _ => "Audio recording",
    };

    private static string What(PhoneActivity activity) => activity switch
    {
        PhoneActivity.Stream => "listening to the meeting audio",
        PhoneActivity.ScreenShare => "recording this screen",
        _ => "recording audio",
    };

    private static string Who(string clientName) => string.IsNullOrWhiteSpace(clientName) ? "A phone" : clientName;
}
