/*
 * The notes library through its real files: receiving and reading back, encryption, storage
 * failures, groups and moves; then what the presenter and exporter make of a note.
 */
using Google.Protobuf.WellKnownTypes;
using MeetingControl.Notes;
using MeetingControlProto;
using Xunit;

namespace MeetingControl.Tests.Notes;

/// <summary>
/// Each test gets a fresh instance with its own temp folder and in-memory key store, so every
/// library a test opens shares the same files and key. Dispose deletes the folder and everything in
/// it, and the Exists check covers a test that never wrote a note.
/// </summary>
public sealed class NotesTests : IDisposable
{
    /// <summary>
    /// Keeps the notes key in memory. When accepts is false, SaveKey keeps nothing and returns
    /// false, which is the case the storage-failure test uses to make NotesCipher.ForStore throw.
    /// </summary>
    private sealed class MemoryKeyStore(bool accepts = true) : INotesKeyStore
    {
        /// <summary>
        /// Stays null until a save is accepted, and ReadKey hands it back as is.
        /// </summary>
        public byte[]? Key;
        public byte[]? ReadKey() => Key;
        public bool SaveKey(byte[] key) { if (accepts) Key = key; return accepts; }
    }

    /// <summary>
    /// The "N" GUID gives each test its own folder name.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "notes-" + Guid.NewGuid().ToString("N"));
    private readonly MemoryKeyStore _keys = new();

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each call builds a new library over the same folder and key store, so a second call shows
    /// what a restart reads back from disk.
    /// </summary>
    private NotesLibrary Open() => new(_folder, NotesCipher.ForStore(_keys));

    /// <summary>
    /// Builds a note that starts at 10:00 UTC on the given day and lasts 1500 seconds. The first
    /// line's offset is 65 s and each following line is 65 s later, so four lines fall at 65, 130,
    /// 195 and 260 seconds.
    /// </summary>
    private static MeetingNoteRequest Request(string id, string title, int day, string summary = "", params (string Speaker, string Text)[] lines)
    {
        var request = new MeetingNoteRequest
        {
            NoteId = id, Title = title, Summary = summary, DurationSeconds = 1500,
            StartTime = Timestamp.FromDateTimeOffset(new DateTimeOffset(2026, 3, day, 10, 0, 0, TimeSpan.Zero)),
        };
        request.Languages.Add("English");
        var offset = 0;
        // `offset += 65` yields the new value, so the first line is already at 65 rather than 0.
        foreach (var (speaker, text) in lines)
            request.Lines.Add(new MeetingNoteLine { Speaker = speaker, Text = text, OffsetSeconds = offset += 65 });
        return request;
    }

    [Fact]
    public void ReceivedNotesAreReadBackNewestFirstByANewLibrary()
    {
        var library = Open();
        var changes = 0;
        // Changed fires once for each accepted note, so two receives must count 2.
        library.Changed += () => changes++;

        Assert.True(library.Receive(Request("a", "Budget review", 2, "Cut travel.", ("Ana", "Hello")), "Ana's iPhone"));
        Assert.True(library.Receive(Request("b", "Standup", 5), null));
        Assert.Equal(2, changes);

        // A second library reads the files back, listed by start, newest first: b on day 5 comes
        // before a on day 2. A received note has the empty section id, meaning ungrouped.
        var again = Open();
        Assert.Equal(["b", "a"], again.AllNotes().Select(n => n.Id));
        var note = again.Get("a")!;
        Assert.Equal(("Budget review", "Cut travel.", "Ana's iPhone", ""), (note.Title, note.Summary, note.DeviceName, note.SectionId));
        Assert.Equal("Hello", Assert.Single(note.Lines).Text);
    }

    [Fact]
    public void ANoteIdAlreadyReceivedIsRefusedAndNothingChanges()
    {
        var library = Open();
        library.Receive(Request("a", "First", 2), null);
        var changes = 0;
        library.Changed += () => changes++;

        // A duplicate id is refused: Receive returns false, the first note's title stays, and
        // Changed is not raised.
        Assert.False(library.Receive(Request("a", "Second", 3), null));
        Assert.Equal("First", library.Get("a")!.Title);
        Assert.Equal(0, changes);
    }

    [Fact]
    public void StorageFailuresRaiseNotesStorageException()
    {
        // This writes encrypted files under _keys' key, so a library opened with a fresh key store
        // can't read them.
        Open().Receive(Request("a", "Standup", 2), null);

        // Another key can't open the files.
        Assert.Throws<NotesStorageException>(() => new NotesLibrary(_folder, NotesCipher.ForStore(new MemoryKeyStore())));
        // A key store that refuses the new key.
        Assert.Throws<NotesStorageException>(() => NotesCipher.ForStore(new MemoryKeyStore(accepts: false)));
        // A folder that can't be made: its path is a file.
        var file = Path.Combine(_folder, "blocker");
        // A file now sits where the blocked library's folder should be. Constructing the library
        // still works, but the first write throws, and AllNotes stays empty afterwards.
        File.WriteAllText(file, "");
        var blocked = new NotesLibrary(file, NotesCipher.ForStore(_keys));
        Assert.Throws<NotesStorageException>(() => blocked.Receive(Request("b", "Standup", 3), null));
        Assert.Empty(blocked.AllNotes());
    }

    [Fact]
    public void GroupsAreCreatedRenamedAndDeletedWithTheirNotesGoingBackToUngrouped()
    {
        var library = Open();
        library.Receive(Request("a", "Standup", 2), null);
        var group = library.CreateSection("Team");
        library.MoveNote("a", group.Id);

        // A name made only of spaces is ignored, so the old name stays.
        library.RenameSection(group.Id, "  ");
        Assert.Equal("Team", library.Section(group.Id)!.Name);
        library.RenameSection(group.Id, "Squad");
        // A new library sees the new name, so the rename was saved to disk.
        Assert.Equal("Squad", Open().Section(group.Id)!.Name);

        // Deleting the group moves its notes back to the empty section id, and the reopened
        // library has no sections.
        library.DeleteSection(group.Id);
        var again = Open();
        Assert.Empty(again.Sections());
        Assert.Equal("", again.Get("a")!.SectionId);
    }

    [Fact]
    public void MovingANoteKeepsItInAKnownGroupOnly()
    {
        var library = Open();
        library.Receive(Request("a", "Standup", 2), null);
        var group = library.CreateSection("Team");

        library.MoveNote("a", group.Id);
        Assert.Equal(group.Id, Open().Get("a")!.SectionId);
        // A move to an unknown group id is ignored, while the empty id makes the note ungrouped.
        // Section returns null for both of these ids.
        library.MoveNote("a", "no such group");
        Assert.Equal(group.Id, library.Get("a")!.SectionId);
        library.MoveNote("a", "");
        Assert.Equal("", library.Get("a")!.SectionId);
        Assert.Null(library.Section(""));
        Assert.Null(library.Section("no such group"));
    }

    [Fact]
    public void TheTreeListsUngroupedFirstAndASearchHidesSectionsLeftEmpty()
    {
        var library = Open();
        library.Receive(Request("a", "Budget review", 2, "", ("Ana", "the Roadmap slips")), null);
        library.Receive(Request("b", "Standup", 5), null);
        var team = library.CreateSection("Team");
        library.CreateSection("Empty");
        library.MoveNote("b", team.Id);

        // With no search, the tree starts with the ungrouped entry (id ""), then lists the groups
        // in creation order. Each label shows its note count, and empty groups are included.
        var tree = NotesPresenter.Tree(library, null);
        Assert.Equal("", tree[0].Id);
        Assert.Equal(["Ungrouped (1)", "Team (1)", "Empty (0)"], tree.Select(s => s.Label));

        // Search ignores case and matches transcript text as well as titles. Sections with no
        // match drop out: "ROADMAP" leaves only ungrouped with note a, and "standUP" leaves only
        // Team.
        var byTranscript = Assert.Single(NotesPresenter.Tree(library, "ROADMAP"));
        Assert.Equal(("", "a"), (byTranscript.Id, Assert.Single(byTranscript.Notes).Id));
        var byTitle = Assert.Single(NotesPresenter.Tree(library, "standUP"));
        Assert.Equal(team.Id, byTitle.Id);
        Assert.Empty(NotesPresenter.Tree(library, "nothing like this"));
    }

    /// <summary>
    /// Summary gives the note's summary with false when there is one, otherwise the first line's
    /// text with true. With neither, it gives "" and false.
    /// </summary>
    [Theory]
    [InlineData("Cut travel.", "Hello", "Cut travel.", false)]
    [InlineData("", "Hello", "Hello", true)]
    [InlineData("", "", "", false)]
    public void SummaryIsTheSummaryElseTheOpeningLine(string summary, string opening, string text, bool isNote)
    {
        var library = Open();
        // When there is no opening line, the request gets no lines at all.
        library.Receive(opening.Length > 0 ? Request("a", "T", 2, summary, ("Ana", opening)) : Request("a", "T", 2, summary), null);
        Assert.Equal((text, isNote), NotesPresenter.Summary(library.Get("a")!));
    }

    [Fact]
    public void LinesNameTheSpeakerOnlyWhenItChanges()
    {
        var library = Open();
        library.Receive(Request("a", "T", 2, "", ("Ana", "one"), ("Ana", "two"), ("Bo", "three"), ("Ana", "four")), null);

        // Speaker is "" when it matches the line before. Times print the offsets as
        // minutes:seconds, so 65 becomes 1:05.
        var lines = NotesPresenter.Lines(library.Get("a")!);
        Assert.Equal(["Ana", "", "Bo", "Ana"], lines.Select(l => l.Speaker));
        Assert.Equal(["1:05", "2:10", "3:15", "4:20"], lines.Select(l => l.Time));
    }

    [Fact]
    public void ExportWritesTheWholeNoteUnderASafeFileName()
    {
        var library = Open();
        // The title has outer spaces, a colon, a slash and a question mark, so the export trims it
        // and the file name must replace the characters.
        library.Receive(Request("a", " Q1: plans/risks? ", 2, "Cut travel.", ("Ana", "one"), ("Ana", "two"), ("Bo", "three")), "Ana's iPhone");
        var note = library.Get("a")!;

        var text = NoteExporter.ToText(note, "Team");
        // The text starts with the trimmed title, then the presenter's details, the group and the
        // summary. Lines are grouped under "speaker   time", with a blank line before each change
        // of speaker.
        Assert.StartsWith("Q1: plans/risks?" + Environment.NewLine + NotesPresenter.Details(note), text);
        Assert.Contains("Group: Team", text);
        Assert.Contains("Summary" + Environment.NewLine + "Cut travel.", text);
        Assert.Contains(string.Join(Environment.NewLine, "Ana   1:05", "one", "two", "", "Bo   3:15", "three"), text);

        // In the file name, ':', '/' and '?' each become '-' and spaces stay. The note's local
        // start date and the given extension are appended.
        Assert.Equal($"Q1- plans-risks- {note.StartTime.ToLocalTime():yyyy-MM-dd}.txt", NoteExporter.FileName(note, "txt"));
    }
}
