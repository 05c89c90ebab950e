/*
 * The one failure the notes library reports: a notes file that couldn't be written or read (a
 * wrong key included). Its Message is shown to the user as is, so it says what to do.
 */
namespace MeetingControl.Notes;

/// <summary>A notes file couldn't be written or read; the message is meant for the user.</summary>
public sealed class NotesStorageException : Exception
{
    public NotesStorageException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
