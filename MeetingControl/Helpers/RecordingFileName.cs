/*
 * Cleans the file name prefix a phone asks a recording to be saved under, so it can name only a
 * file inside the recording folder.
 */
namespace MeetingControl.Helpers;

/// <summary>Turns a phone's requested prefix into a safe file name prefix.</summary>
public static class RecordingFileName
{
    /// <summary>The longest prefix kept; the recorder adds a time stamp and an extension.</summary>
    public const int MaxLength = 80;

    /// <summary>Separators and characters some file system refuses (control characters too).</summary>
    const string Invalid = "/\\:*?\"<>|";

    /// <summary>The prefix with path separators, characters a file name can't hold and control
    /// characters removed, trimmed of spaces and dots and cut to MaxLength; the fallback when
    /// nothing is left.</summary>
    public static string Sanitize(string? prefix, string fallback)
    {
        if (string.IsNullOrWhiteSpace(prefix)) return fallback;
        var kept = new string(prefix.Where(c => !char.IsControl(c) && !Invalid.Contains(c)).ToArray());
        kept = kept.Trim().Trim('.').Trim();
        if (kept.Length > MaxLength) kept = kept[..MaxLength].TrimEnd();
        return kept.Length == 0 ? fallback : kept;
    }

    /// <summary>The name a recording gets when the phone gives none.</summary>
    public static string DefaultFor(bool video) => video ? "VideoRecording" : "AudioRecording";
}
