/*
 * What the notes browser and the sidebar show of the library: the tree of groups and their notes
 * (narrowed by a search), a note's list subtitle and details, its summary, and its transcript
 * lines with the speaker named only where the speaker changes.
 */
using System.Globalization;

namespace MeetingControl.Notes;

/// <summary>A group in the tree with its notes; Id "" is Ungrouped.</summary>
public sealed record NotesTreeSection(string Id, string Name, string Label, IReadOnlyList<MeetingNote> Notes);

/// <summary>A transcript line as shown; Speaker is empty when it is the same as the line before.</summary>
public sealed record NoteDisplayLine(string Speaker, string Time, string Text, bool IsGap, string Translation);

/// <summary>Turns notes into the text the window shows.</summary>
public static class NotesPresenter
{
    /// <summary>
    /// Ungrouped first, then the groups, each with its notes newest first. A search keeps the
    /// notes whose title or transcript holds it (any case) and hides the sections left empty.
    /// </summary>
    public static IReadOnlyList<NotesTreeSection> Tree(NotesLibrary library, string? search)
    {
        var groups = library.Sections();
        var query = search?.Trim() ?? string.Empty;
        var notes = library.AllNotes().Where(n => query.Length == 0 || Matches(n, query)).ToList();
        // A note whose group is gone shows in Ungrouped.
        string Home(MeetingNote n) => groups.Any(g => g.Id == n.SectionId) ? n.SectionId : string.Empty;

        var tree = new List<NotesTreeSection>();
        foreach (var (id, name) in groups.Select(g => (g.Id, g.Name)).Prepend((string.Empty, "Ungrouped")))
        {
            var inside = notes.Where(n => Home(n) == id).ToList();
            if (query.Length > 0 && inside.Count == 0) continue;
            tree.Add(new NotesTreeSection(id, name, $"{name} ({inside.Count})", inside));
        }
        return tree;
    }

    private static bool Matches(MeetingNote note, string query) =>
        note.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || note.Lines.Any(l => l.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>The date, time and length under a note's title in the list.</summary>
    public static string ListSubtitle(MeetingNote note) =>
        $"{note.StartTime.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)} · {Duration(note.DurationSeconds)}";

    /// <summary>When, how long, from which phone and in which languages.</summary>
    public static string Details(MeetingNote note)
    {
        var start = note.StartTime.ToLocalTime();
        var parts = new List<string>
        {
            $"{start.ToString("D", CultureInfo.CurrentCulture)}, {start.ToString("t", CultureInfo.CurrentCulture)}",
            Duration(note.DurationSeconds),
        };
        if (!string.IsNullOrWhiteSpace(note.DeviceName)) parts.Add("from " + note.DeviceName);
        if (note.Languages.Count > 0) parts.Add(string.Join(", ", note.Languages));
        return string.Join(" · ", parts);
    }

    /// <summary>The summary; else the opening line, with IsNote true; else ("", false).</summary>
    public static (string Text, bool IsNote) Summary(MeetingNote note)
    {
        if (!string.IsNullOrWhiteSpace(note.Summary)) return (note.Summary, false);
        var opening = note.Lines.FirstOrDefault(l => !l.IsGap && !string.IsNullOrWhiteSpace(l.Text));
        return opening is null ? (string.Empty, false) : (opening.Text, true);
    }

    /// <summary>The transcript, naming the speaker only where it changes.</summary>
    public static IReadOnlyList<NoteDisplayLine> Lines(MeetingNote note)
    {
        var shown = new List<NoteDisplayLine>();
        string? previous = null;
        foreach (var line in note.Lines)
        {
            shown.Add(new NoteDisplayLine(
                line.Speaker == previous ? string.Empty : line.Speaker,
                Time(line.OffsetSeconds), line.Text, line.IsGap, line.Translation));
            previous = line.Speaker;
        }
        return shown;
    }

    private static string Time(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    private static string Duration(uint seconds)
    {
        var minutes = (int)Math.Round(seconds / 60.0);
        return minutes >= 60 ? $"{minutes / 60} h {minutes % 60} min" : $"{Math.Max(1, minutes)} min";
    }
}
