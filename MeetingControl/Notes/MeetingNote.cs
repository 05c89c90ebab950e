/*
 * A meeting note as the library keeps it (serialized to JSON inside its encrypted file), one line
 * of its transcript, and a group of notes.
 */
using System.Text.Json.Serialization;

namespace MeetingControl.Notes;

/// <summary>A meeting received from a phone.</summary>
public sealed record MeetingNote
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;

    /// <summary>The group it is in; "" is Ungrouped.</summary>
    public string SectionId { get; init; } = string.Empty;
    public DateTimeOffset StartTime { get; init; }
    public uint DurationSeconds { get; init; }

    /// <summary>Empty when the meeting was stopped before one was made.</summary>
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<NoteLine> Lines { get; init; } = [];
    public IReadOnlyList<string> Languages { get; init; } = [];

    /// <summary>The name of the phone that sent it, when known.</summary>
    public string? DeviceName { get; init; }

    /// <summary>The summary, else the opening line.</summary>
    [JsonIgnore]
    public string Preview => NotesPresenter.Summary(this).Text;
}

/// <summary>One transcript line; a gap is a stretch with no transcript.</summary>
public sealed record NoteLine(string Speaker, double OffsetSeconds, string Text, string Translation, bool IsGap);

/// <summary>A group of notes made by the user.</summary>
public sealed record NoteSection(string Id, string Name);
