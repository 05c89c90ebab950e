/*
 * A note as plain text for "Save as Text", and a file name for it that any file system accepts.
 */
using System.Text;

namespace MeetingControl.Notes;

/// <summary>Writes a note out as plain text.</summary>
public static class NoteExporter
{
    /// <summary>Title, details, group, summary and transcript.</summary>
    public static string ToText(MeetingNote note, string? sectionName)
    {
        var text = new StringBuilder();
        text.AppendLine(note.Title).AppendLine(NotesPresenter.Details(note));
        if (!string.IsNullOrEmpty(sectionName)) text.AppendLine("Group: " + sectionName);
        if (!string.IsNullOrWhiteSpace(note.Summary))
            text.AppendLine().AppendLine("Summary").AppendLine(note.Summary);
        text.AppendLine().AppendLine("Transcript");
        foreach (var line in NotesPresenter.Lines(note))
        {
            if (line.Speaker.Length > 0) text.AppendLine().AppendLine($"{line.Speaker}   {line.Time}");
            text.AppendLine(line.Text);
            if (!string.IsNullOrEmpty(line.Translation)) text.AppendLine("    " + line.Translation);
        }
        return text.ToString();
    }

    /// <summary>"Title yyyy-MM-dd.extension", with characters a file system refuses replaced.</summary>
    public static string FileName(MeetingNote note, string extension)
    {
        var title = new string(note.Title.Select(c => char.IsControl(c) || "\\/:*?\"<>|".Contains(c) ? '-' : c).ToArray())
            .Trim(' ', '.');
        if (title.Length > 80) title = title[..80].TrimEnd(' ', '.');
        if (title.Length == 0) title = "Meeting";
        return $"{title} {note.StartTime.ToLocalTime():yyyy-MM-dd}.{extension.TrimStart('.')}";
    }
}
