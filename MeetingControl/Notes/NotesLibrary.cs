/*
 * The meeting notes on this computer and the user's groups. Each note is one encrypted file named
 * from a hash of its id, the groups one more; all are read when the library is made and kept in
 * memory. A change is written first and kept only once the write succeeded; Changed fires after
 * it, outside the lock, since phones (Receive) and the window change the library from any thread.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MeetingControlProto;

namespace MeetingControl.Notes;

/// <summary>The notes and groups kept in one folder, encrypted with the notes cipher.</summary>
public sealed class NotesLibrary
{
    private const string NoteExtension = ".note", GroupsFile = "groups.dat";
    private readonly string _folder;
    private readonly NotesCipher _cipher;
    private readonly object _gate = new();
    private readonly Dictionary<string, MeetingNote> _notes = [];
    private List<NoteSection> _sections = [];

    /// <summary>Reads the folder's notes; throws NotesStorageException when one can't be read.</summary>
    public NotesLibrary(string folder, NotesCipher cipher)
    {
        _folder = folder;
        _cipher = cipher;
        if (!Directory.Exists(folder)) return;
        foreach (var path in Directory.GetFiles(folder, "*" + NoteExtension))
        {
            var note = Read<MeetingNote>(path);
            _notes[note.Id] = note;
        }
        var groups = Path.Combine(folder, GroupsFile);
        if (File.Exists(groups)) _sections = Read<List<NoteSection>>(groups);
    }

    /// <summary>MC_NOTES_DIR when set, else the user's application data.</summary>
    public static string DefaultFolder() =>
        Environment.GetEnvironmentVariable("MC_NOTES_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "MeetingControlServer", "Notes");

    /// <summary>Fires after every change, on the thread that made it.</summary>
    public event Action? Changed;

    /// <summary>Keeps a note from a phone, in Ungrouped; false when that note id was already received.</summary>
    public bool Receive(MeetingNoteRequest request, string? deviceName)
    {
        var note = new MeetingNote
        {
            Id = request.NoteId.Length > 0 ? request.NoteId : Guid.NewGuid().ToString("N"),
            Title = string.IsNullOrWhiteSpace(request.Title) ? "Meeting" : request.Title.Trim(),
            StartTime = request.StartTime?.ToDateTimeOffset() ?? DateTimeOffset.UtcNow,
            DurationSeconds = request.DurationSeconds,
            Summary = request.Summary,
            Lines = request.Lines.Select(l => new NoteLine(l.Speaker, l.OffsetSeconds, l.Text, l.Translation, l.IsGap)).ToList(),
            Languages = request.Languages.ToList(),
            DeviceName = deviceName,
        };
        lock (_gate)
        {
            if (_notes.ContainsKey(note.Id)) return false;
            Save(note);
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>The user's groups, in the order they were made.</summary>
    public IReadOnlyList<NoteSection> Sections()
    {
        lock (_gate) return _sections.ToList();
    }

    /// <summary>Every note, newest first.</summary>
    public IReadOnlyList<MeetingNote> AllNotes()
    {
        lock (_gate) return _notes.Values.OrderByDescending(n => n.StartTime).ToList();
    }

    public MeetingNote? Get(string id)
    {
        lock (_gate) return _notes.GetValueOrDefault(id);
    }

    /// <summary>The group with this id; null for Ungrouped ("") and for an unknown id.</summary>
    public NoteSection? Section(string id)
    {
        lock (_gate) return _sections.FirstOrDefault(s => s.Id == id);
    }

    public NoteSection CreateSection(string name)
    {
        var section = new NoteSection(Guid.NewGuid().ToString("N"), name.Trim());
        lock (_gate) SaveSections([.. _sections, section]);
        Changed?.Invoke();
        return section;
    }

    /// <summary>Renames a group; a blank name keeps the old one.</summary>
    public void RenameSection(string id, string name)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(name) || !_sections.Any(s => s.Id == id)) return;
            SaveSections(_sections.Select(s => s.Id == id ? s with { Name = name.Trim() } : s).ToList());
        }
        Changed?.Invoke();
    }

    /// <summary>Deletes a group; its notes go back to Ungrouped.</summary>
    public void DeleteSection(string id)
    {
        lock (_gate)
        {
            if (!_sections.Any(s => s.Id == id)) return;
            foreach (var note in _notes.Values.Where(n => n.SectionId == id).ToList())
                Save(note with { SectionId = string.Empty });
            SaveSections(_sections.Where(s => s.Id != id).ToList());
        }
        Changed?.Invoke();
    }

    /// <summary>Puts a note in a group ("" = Ungrouped); an unknown note or group changes nothing.</summary>
    public void MoveNote(string noteId, string sectionId)
    {
        lock (_gate)
        {
            if (!_notes.TryGetValue(noteId, out var note)) return;
            if (sectionId.Length > 0 && !_sections.Any(s => s.Id == sectionId)) return;
            Save(note with { SectionId = sectionId });
        }
        Changed?.Invoke();
    }

    /// <summary>Renames a note; a blank title keeps the old one.</summary>
    public void RenameNote(string id, string title)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(title) || !_notes.TryGetValue(id, out var note)) return;
            Save(note with { Title = title.Trim() });
        }
        Changed?.Invoke();
    }

    public void DeleteNote(string id)
    {
        lock (_gate)
        {
            if (!_notes.ContainsKey(id)) return;
            Write(() => File.Delete(NotePath(id)));
            _notes.Remove(id);
        }
        Changed?.Invoke();
    }

    private string NotePath(string id) =>
        Path.Combine(_folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32] + NoteExtension);

    private void Save(MeetingNote note)
    {
        Store(NotePath(note.Id), note);
        _notes[note.Id] = note;
    }

    private void SaveSections(List<NoteSection> sections)
    {
        Store(Path.Combine(_folder, GroupsFile), sections);
        _sections = sections;
    }

    /// <summary>Writes beside the file, then replaces it, so a failed write leaves the old file whole.</summary>
    private void Store<T>(string path, T value) => Write(() =>
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllBytes(path + ".tmp", _cipher.Seal(JsonSerializer.SerializeToUtf8Bytes(value)));
        File.Move(path + ".tmp", path, overwrite: true);
    });

    private void Write(Action write)
    {
        try
        {
            write();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new NotesStorageException(
                $"Your meeting notes couldn't be saved in {_folder} ({ex.Message}). Check that the folder can be written and the disk isn't full, then try again.", ex);
        }
    }

    private T Read<T>(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(_cipher.Open(File.ReadAllBytes(path)))
                   ?? throw new JsonException("Empty.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new NotesStorageException(
                $"The notes file {path} couldn't be read ({ex.Message}). Check that you can read the folder {_folder}, then open the program again.", ex);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            throw new NotesStorageException(
                $"The notes file {path} can't be opened with this computer's notes key: it is damaged or was saved with another key. Move it out of {_folder}, then open the program again.", ex);
        }
    }
}
