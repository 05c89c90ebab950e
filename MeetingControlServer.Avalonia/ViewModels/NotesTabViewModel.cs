/*
 * Turns a notes library into a bindable section tree, a detail pane and a move-to menu, and turns
 * button clicks back into library changes. Refresh rebuilds Sections and MoveTargets from the
 * library and the search text, keeping each section's fold state and the selection by id.
 * ShowSelection then fills the pane from the selected item, re-reading the note from the library.
 * The shared _refreshing flag marks writes made by the code itself, so the Selected and
 * NoteSection setters neither drop the selection nor move a note while the tree or pane is being
 * filled. Each edit command goes through TryChange, then re-selects or re-reads so the pane
 * matches what the library kept.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MeetingControl.Notes;
using MeetingControlServer.Avalonia.Services;
using MeetingControlServer.Avalonia.Views;
using ReactiveUI;

namespace MeetingControlServer.Avalonia.ViewModels;

/// <summary>
/// A section and its notes, shaped for the tree. <see cref="IsUnsorted"/> is
/// the one that can't be renamed or deleted.
/// </summary>
public sealed class NotesSectionItem : ReactiveObject
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;

    /// <summary>The unsorted section is the one with no id.</summary>
    public bool IsUnsorted => Id.Length == 0;

    private bool _isExpanded = true;
    /// <summary>
    /// Raises a change notification so the tree's fold state follows the value. Refresh copies it
    /// into _expanded before rebuilding, because the items themselves are replaced.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    /// <summary>
    /// Filled once by Refresh when the item is built; every refresh creates new items rather than
    /// editing this collection in place.
    /// </summary>
    public ObservableCollection<NoteItem> Notes { get; } = [];
}

/// <summary>
/// A flat copy of a note's list-row text, built by Refresh. The detail pane doesn't read it: it
/// looks the note up again by Id.
/// </summary>
public sealed class NoteItem
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Preview { get; init; } = string.Empty;
}

/// <summary>
/// One option in the move-to menu. Every section is a destination.
/// </summary>
public sealed class MoveTarget
{
    /// <summary>
    /// Empty for the Ungrouped entry, matching the empty id that marks the unsorted section in
    /// NotesSectionItem.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Returns the name, so a control that shows items by their string form lists the section
    /// names.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// The notes browser: a section tree on the left, the chosen note beside it.
/// Three views, one selection: a section's name and its notes, a note, or nothing.
/// </summary>
public sealed class NotesTabViewModel : ReactiveObject
{
    private readonly NotesLibrary _library;
    /// <summary>
    /// Stays null until SetWindow is called. Until then, deleting and saving return without doing
    /// anything, and TryChange reports failures to no one.
    /// </summary>
    private global::Avalonia.Controls.Window? _window;

    // What the detail pane currently shows, so a refresh doesn't overwrite a
    // name that is still being typed.
    private string? _shownSectionId;
    private string? _shownNoteId;

    public ObservableCollection<NotesSectionItem> Sections { get; } = [];
    public ObservableCollection<NoteDisplayLine> NoteLines { get; } = [];
    public ObservableCollection<MoveTarget> MoveTargets { get; } = [];

    /// <summary>
    /// True while Refresh or ShowSelection write state themselves. The Selected and NoteSection
    /// setters read it to tell those writes apart from the user's.
    /// </summary>
    private bool _refreshing;
    private string _searchText = string.Empty;
    private bool _hasNotes;
    private object? _selected;
    private NotesSectionItem? _section;
    private string _sectionName = string.Empty;
    private MeetingNote? _note;
    private string _noteTitle = string.Empty;
    private string _noteSummary = string.Empty;
    private bool _hasSummary;
    private bool _summaryIsNote;
    private string _noteDetails = string.Empty;
    private MoveTarget? _noteSection;

    // Section expansion, kept across refreshes so topping up one section
    // doesn't close the others. Defaults to open.
    private readonly Dictionary<string, bool> _expanded = [];
    // The search the shown tree was built for; a searched tree opens every section.
    private string _treeSearch = string.Empty;

    public NotesTabViewModel(NotesLibrary library)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));

        NewSectionCommand = ReactiveCommand.Create(NewSection);
        RenameSectionCommand = ReactiveCommand.Create(RenameSection);
        DeleteSectionCommand = ReactiveCommand.Create(DeleteSection);
        RenameNoteCommand = ReactiveCommand.Create(RenameNote);
        DeleteNoteCommand = ReactiveCommand.CreateFromTask(DeleteNoteAsync);
        SaveTextCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        // Takes the clicked row as its parameter, unlike the other commands, which act on whatever
        // is currently shown.
        OpenNoteCommand = ReactiveCommand.Create<NoteItem>(OpenNote);

        // A note that arrives while this tab is open shows up without the user
        // going anywhere. The refresh is posted to the UI thread, since the
        // collections it fills are bound to the view.
        _library.Changed += () => global::Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);

        // Fills the tree once at construction, so the view has sections to show when it first
        // binds.
        Refresh();
    }

    /// <summary>
    /// Where a confirmation dialog parents and the save picker opens.
    /// </summary>
    public void SetWindow(global::Avalonia.Controls.Window window) => _window = window;

    /// <summary>
    /// The empty state for the sidebar, pointing at how notes get recorded.
    /// </summary>
    public string EmptyText =>
        "No notes yet. Turn on captions with the CC button in Live Meeting on your iPhone: "
        + "each meeting appears here in Ungrouped, where you can rename it and put it in a group.";

    public string UnsortedHelp => "New meetings arrive here. Open one to rename it or move it to a group.";

    public ReactiveCommand<Unit, Unit> NewSectionCommand { get; }
    public ReactiveCommand<Unit, Unit> RenameSectionCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteSectionCommand { get; }
    public ReactiveCommand<Unit, Unit> RenameNoteCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteNoteCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveTextCommand { get; }
    public ReactiveCommand<NoteItem, Unit> OpenNoteCommand { get; }

    /// <summary>
    /// Whether the library has any notes at all, as opposed to whether a search
    /// matched some.
    /// </summary>
    public bool HasNotes
    {
        get => _hasNotes;
        private set => this.RaiseAndSetIfChanged(ref _hasNotes, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null becomes empty, so the length checks in Refresh and ShowSection never see null.
            // Every change, each keystroke included, rebuilds the whole tree.
            this.RaiseAndSetIfChanged(ref _searchText, value ?? string.Empty);
            Refresh();
        }
    }

    /// <summary>The selected thing: a <see cref="NoteItem"/> or a <see cref="NotesSectionItem"/>.</summary>
    public object? Selected
    {
        get => _selected;
        set
        {
            // The pane has to stay on something while the tree refills.
            if (_refreshing && value is null) return;
            this.RaiseAndSetIfChanged(ref _selected, value);
            // Runs even when the value hasn't changed, so picking the same row again re-reads the
            // note from the library.
            ShowSelection();
        }
    }

    /// <summary>The section shown in the detail pane, when one is selected.</summary>
    public NotesSectionItem? SelectedSection
    {
        get => _section;
        private set
        {
            this.RaiseAndSetIfChanged(ref _section, value);
            // IsSectionShown and CanEditSection are computed from _section, so their change has to
            // be announced by hand whenever it is set.
            this.RaisePropertyChanged(nameof(IsSectionShown));
            this.RaisePropertyChanged(nameof(CanEditSection));
        }
    }

    public bool IsSectionShown => _section is not null;

    /// <summary>
    /// The unsorted section is given and unchangeable, so its name isn't an
    /// editable field: a box that looks editable and ignores the typing is
    /// worse than a label.
    /// </summary>
    public bool CanEditSection => _section is { IsUnsorted: false };

    public string SectionName
    {
        get => _sectionName;
        set => this.RaiseAndSetIfChanged(ref _sectionName, value ?? string.Empty);
    }

    /// <summary>
    /// These computed flags have no setters; ShowSelection raises their change notifications after
    /// it sets _note and the section.
    /// </summary>
    public bool IsNoteShown => _note is not null;
    public bool IsNothingShown => _note is null && _section is null;

    public string NoteTitle
    {
        get => _noteTitle;
        set => this.RaiseAndSetIfChanged(ref _noteTitle, value ?? string.Empty);
    }

    /// <summary>The summary sentence, or the opening line when there is none.</summary>
    public string NoteSummary
    {
        get => _noteSummary;
        private set => this.RaiseAndSetIfChanged(ref _noteSummary, value);
    }

    /// <summary>
    /// A stopped note has no summary, so the box falls back to the note's
    /// opening line in the same slot and needs its own label.
    /// </summary>
    public bool HasSummary
    {
        get => _hasSummary;
        private set => this.RaiseAndSetIfChanged(ref _hasSummary, value);
    }

    public bool SummaryIsNote
    {
        get => _summaryIsNote;
        private set => this.RaiseAndSetIfChanged(ref _summaryIsNote, value);
    }

    public string NoteDetails
    {
        get => _noteDetails;
        private set => this.RaiseAndSetIfChanged(ref _noteDetails, value);
    }

    public string AccuracyNote =>
        "Transcript, translation and summary are made automatically and can contain mistakes. "
        + "Check important details.";

    /// <summary>
    /// The group the shown note is in. Choosing another one moves the note;
    /// filling the pane sets it without moving anything.
    /// </summary>
    public MoveTarget? NoteSection
    {
        get => _noteSection;
        set
        {
            // Writes made during a refresh or pane fill only mirror where the note already is, so
            // they update the menu without moving anything; a null value never moves either.
            if (value is null || _refreshing)
            {
                this.RaiseAndSetIfChanged(ref _noteSection, value);
                return;
            }
            this.RaiseAndSetIfChanged(ref _noteSection, value);
            // Choosing the group the note is already in does nothing, and so does choosing with no
            // note shown.
            if (_note is not null && _note.SectionId != value.Id)
            {
                var id = _note.Id;
                TryChange(() => _library.MoveNote(id, value.Id));
                // Re-selecting by id runs ShowSelection, which reads the note back from the
                // library. The pane then shows where the note ended up, or where it stayed if the
                // move failed.
                SelectNote(id);
            }
        }
    }

    public void Refresh()
    {
        // Raised for the whole rebuild, so the tree control clearing its selection while Sections
        // empties can't blank the pane.
        _refreshing = true;
        try
        {
            // Remember whether each section is unfolded before the tree is rebuilt, unless a
            // search opened them all.
            if (_treeSearch.Length == 0)
                foreach (var section in Sections) _expanded[section.Id] = section.IsExpanded;
            _treeSearch = _searchText;

            // Which thing is selected, remembered by identity before the tree
            // is rebuilt: new item instances must not drop the selection.
            var selectedId = _selected switch
            {
                NoteItem n => "n:" + n.Id,
                NotesSectionItem s => "s:" + s.Id,
                _ => (string?)null
            };

            Sections.Clear();
            foreach (var section in NotesPresenter.Tree(_library, _searchText))
            {
                // Worked through: a section seen for the first time opens; one last folded stays
                // folded while the search is empty; with search text such as abc, every section
                // opens regardless.
                var item = new NotesSectionItem
                {
                    Id = section.Id,
                    Name = section.Name,
                    Label = section.Label,
                    // A search opens everything, so matches in closed sections show.
                    IsExpanded = !_expanded.TryGetValue(section.Id, out var was) || was || _searchText.Length > 0
                };
                foreach (var n in section.Notes)
                    item.Notes.Add(new NoteItem
                    {
                        Id = n.Id,
                        Title = n.Title,
                        Subtitle = NotesPresenter.ListSubtitle(n),
                        Preview = n.Preview
                    });
                Sections.Add(item);
            }

            // The move menu reads the library directly, since the detail pane
            // sees one note at a time rather than the tree.
            MoveTargets.Clear();
            MoveTargets.Add(new MoveTarget { Id = string.Empty, Name = "Ungrouped" });
            // The unsorted entry is added first by hand, and ShowSelection relies on it as the
            // fallback group.
            foreach (var s in _library.Sections()) MoveTargets.Add(new MoveTarget { Id = s.Id, Name = s.Name });

            // The search narrows; it doesn't decide whether the library is
            // empty.
            HasNotes = _library.AllNotes().Count > 0;

            object? restored = null;
            // The n: and s: prefixes keep a note and a section with the same id apart. With id 7
            // selected as a note, the key is n:7, and only a note row with id 7 can match it. A
            // selection the search now hides restores to null.
            if (selectedId?.StartsWith("n:", StringComparison.Ordinal) == true)
                restored = Sections.SelectMany(s => s.Notes).FirstOrDefault(n => "n:" + n.Id == selectedId);
            if (selectedId?.StartsWith("s:", StringComparison.Ordinal) == true)
                restored = Sections.FirstOrDefault(s => "s:" + s.Id == selectedId);
            // Assigned to the field, not the property, so the setter's null guard is bypassed and
            // ShowSelection doesn't run twice; it runs once after the flag is cleared.
            _selected = restored;
            this.RaisePropertyChanged(nameof(Selected));
        }
        finally
        {
            _refreshing = false;
        }

        // Placed outside the try, so the pane fill sets and clears the flag itself once the
        // rebuild is done.
        ShowSelection();
    }

    /// <summary>
    /// Fills the detail pane for the chosen thing, and nothing else.
    /// </summary>
    private void ShowSelection()
    {
        _refreshing = true;
        try
        {
            var section = _selected as NotesSectionItem;
            var selected = _selected as NoteItem;

            // Becomes null when a note is chosen, which is what hides the section view.
            SelectedSection = section;
            // The name box is reset only when a different section comes into view. The same
            // section arriving again from a refresh leaves typed text alone.
            if (section is not null && _shownSectionId != section.Id)
                SectionName = section.Name;
            _shownSectionId = section?.Id;

            // A note that has gone from the library means no note is shown
            // rather than a record that left.
            _note = selected is null ? null : _library.Get(selected.Id);

            // When no note is chosen or it has gone, the title, summary and lines keep their old
            // values; only IsNoteShown turning false hides them.
            if (_note is not null)
            {
                // A title arriving for the note being read may be replaced;
                // one still typed must not be.
                if (_shownNoteId != _note.Id) NoteTitle = _note.Title;

                NoteDetails = NotesPresenter.Details(_note);
                var (text, isNote) = NotesPresenter.Summary(_note);
                NoteSummary = text;
                // False exactly when the presenter returned empty text.
                HasSummary = text.Length > 0;
                SummaryIsNote = isNote;

                // Cleared and refilled rather than replaced, since the view binds to this one
                // instance.
                NoteLines.Clear();
                foreach (var line in NotesPresenter.Lines(_note)) NoteLines.Add(line);

                // The note's group, falling back to the first entry (Ungrouped)
                // when its saved group isn't in the menu.
                NoteSection = MoveTargets.FirstOrDefault(t => t.Id == _note.SectionId)
                              ?? MoveTargets.FirstOrDefault();
            }

            // Recorded only after the title check above, so the next fill of the same note leaves
            // NoteTitle alone.
            _shownNoteId = _note?.Id;
            this.RaisePropertyChanged(nameof(IsNoteShown));
            this.RaisePropertyChanged(nameof(IsNothingShown));
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>Shows a section in the detail pane and selects its header row.</summary>
    public void ShowSection(string id)
    {
        var section = Sections.FirstOrDefault(s => s.Id == id);
        // A section hidden by a search would leave the header row off-screen
        // and the detail pane pointing at something that can't be seen.
        if (section is null && _searchText.Length > 0)
        {
            // Setting the property runs Refresh, so Sections is rebuilt unfiltered before the
            // second lookup.
            SearchText = string.Empty;
            section = Sections.FirstOrDefault(s => s.Id == id);
        }
        if (section is not null) Selected = section;
    }

    /// <summary>
    /// Selects the newest note, and through it the group holding it.
    /// </summary>
    public void SelectNewest()
    {
        // Takes whatever AllNotes returns first; an empty library leaves the selection as it was.
        var newest = _library.AllNotes().FirstOrDefault();
        if (newest is not null) SelectNote(newest.Id);
    }

    private void SelectNote(string id)
    {
        // Looks only in the current tree, so a note the search hides isn't found and the selection
        // stays put.
        var item = Sections.SelectMany(s => s.Notes).FirstOrDefault(n => n.Id == id);
        if (item is not null) Selected = item;
    }

    private void SelectSection(string id)
    {
        var item = Sections.FirstOrDefault(s => s.Id == id);
        if (item is not null) Selected = item;
    }

    /// <summary>
    /// Runs a library change, reporting a failure in a box rather than letting
    /// the click do nothing.
    /// </summary>
    private bool TryChange(Action change)
    {
        try
        {
            change();
            return true;
        }
        catch (NotesStorageException ex)
        {
            // The box is shown without waiting for it, so the caller learns of the failure at once
            // through the return value. Only NotesStorageException is caught; any other exception
            // reaches the command.
            if (_window is not null) _ = ConfirmWindow.InformAsync(_window, ex.Message);
            return false;
        }
    }

    private void NewSection()
    {
        NoteSection? made = null;
        // made is set inside the lambda, so it stays null if CreateSection threw before returning.
        if (!TryChange(() => made = _library.CreateSection("New group"))) return;
        if (made is null) return;
        _shownSectionId = null;   // the name box should take the new name
        // Refresh has to come first: the new section has no row to select until the tree is
        // rebuilt.
        Refresh();
        SelectSection(made.Id);
    }

    private void RenameSection()
    {
        if (_section is not { IsUnsorted: false } section) return;
        TryChange(() => _library.RenameSection(section.Id, SectionName));
        // Shows the name the library holds, so a rejected or altered name reverts on screen; if
        // the section is gone, the typed text stays.
        SectionName = _library.Section(section.Id)?.Name ?? SectionName;
    }

    private void DeleteSection()
    {
        if (_section is not { IsUnsorted: false } section) return;
        if (!TryChange(() => _library.DeleteSection(section.Id))) return;
        SelectSection(string.Empty);   // a deleted name must not be saved back
    }

    private void OpenNote(NoteItem note) => SelectNote(note.Id);

    private void RenameNote()
    {
        if (_note is null) return;
        var noteId = _note.Id;
        TryChange(() => _library.RenameNote(noteId, NoteTitle));
        // Reads the stored title back, so a failed rename shows the old title again rather than
        // the typed one.
        NoteTitle = _library.Get(_note.Id)?.Title ?? NoteTitle;
    }

    private async Task DeleteNoteAsync()
    {
        if (_note is null || _window is null) return;
        var id = _note.Id;
        // Nothing is deleted unless the dialog returns true; cancelling returns before any change.
        if (!await ConfirmWindow.AskAsync(
                _window,
                "Delete this note from this computer? This can't be undone.",
                "Delete",
                "Cancel",
                false)) return;
        // The section is remembered before the note disappears, so the detail
        // pane can go back to the section the note was deleted from.
        var sectionId = _note.SectionId;
        if (!TryChange(() => _library.DeleteNote(id))) return;
        // A note that was ungrouped has an empty section id, and either branch then selects the
        // unsorted section.
        SelectSection(_library.Section(sectionId) is not null ? sectionId : string.Empty);
    }

    private string? SectionNameOf(MeetingNote note) => _library.Section(note.SectionId)?.Name;

    private async Task SaveAsync()
    {
        if (_note is null || _window is null) return;
        // Built before either save path, so both write the same content.
        var content = NoteExporter.ToText(_note, SectionNameOf(_note));

        // A headless run answers an open dialog by never closing it.
        if (TestRun.SaveFolder is { } folder && _note is not null)
        {
            Directory.CreateDirectory(folder);
            var testPath = Path.Combine(folder, NoteExporter.FileName(_note, "txt"));
            await File.WriteAllTextAsync(testPath, content);
            Console.WriteLine($"[Notes] (test) saved {Path.GetFileName(testPath)}");
            return;
        }

        // Returns null when the user cancels, which ends the save with nothing written.
        var file = await _window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the note",
            SuggestedFileName = NoteExporter.FileName(_note, "txt"),
            DefaultExtension = "txt",
            FileTypeChoices =
            [
                new FilePickerFileType("Text") { Patterns = ["*.txt"] }
            ]
        });
        if (file is null) return;

        // The writer is disposed before the stream, which flushes its buffer into the file. It
        // writes UTF-8, the StreamWriter default.
        await using var stream = await file.OpenWriteAsync();
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(content);
    }
}

/// <summary>
/// Value converters the view refers to statically. GapStyle maps true to italic and false to
/// normal.
/// </summary>
public static class NotesConverters
{
    /// <summary>Italic for a gap, normal otherwise.</summary>
    public static readonly IValueConverter GapStyle = new FuncValueConverter<bool, FontStyle>(
        gap => gap ? FontStyle.Italic : FontStyle.Normal);
}
