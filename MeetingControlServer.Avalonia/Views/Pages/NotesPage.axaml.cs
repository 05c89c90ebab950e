/*
 * Renders the selected meeting's transcript as styled text and keeps the summary row sized to
 * match. When the note body's data context changes, Attach moves the collection-change and
 * property-change handlers to the new view model. A change to NoteLines queues a single background
 * rebuild, and a change to HasSummary resizes grid row 0. The summary and transcript blocks also
 * get a Copy and Select All context menu.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MeetingControl.Notes;
using MeetingControlServer.Avalonia.ViewModels;

namespace MeetingControlServer.Avalonia.Views.Pages;

public partial class NotesPage : UserControl
{
    private static readonly IBrush TranslationBrush =
        new SolidColorBrush(Color.Parse("#3F3EB8"));

    /// <summary>
    /// The view model whose events are currently subscribed; Attach unsubscribes from it before
    /// replacing it.
    /// </summary>
    private NotesTabViewModel? _vm;
    /// <summary>
    /// Stays true from posting a rebuild until it runs, so a burst of changes, such as 50 added
    /// lines, produces one rebuild.
    /// </summary>
    private bool _rebuildQueued;

    public NotesPage()
    {
        InitializeComponent();
        noteBody.DataContextChanged += (_, _) =>
            Attach(noteBody.DataContext as NotesTabViewModel);
        AddCopyMenu(summaryText);
        AddCopyMenu(transcriptText);
    }

    private void Attach(NotesTabViewModel? vm)
    {
        // Re-setting the same view model returns here, which avoids subscribing twice.
        if (ReferenceEquals(_vm, vm)) return;
        if (_vm is not null)
        {
            _vm.NoteLines.CollectionChanged -= OnLinesChanged;
            _vm.PropertyChanged -= OnViewModelChanged;
        }
        _vm = vm;
        if (vm is not null)
        {
            vm.NoteLines.CollectionChanged += OnLinesChanged;
            vm.PropertyChanged += OnViewModelChanged;
        }
        // Also runs for a null view model, so the transcript is cleared.
        QueueRebuild();
        ShowSummaryRow();
    }

    private void OnLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => QueueRebuild();

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(NotesTabViewModel.HasSummary))
            ShowSummaryRow();
    }

    private void ShowSummaryRow()
    {
        var row = noteBody.RowDefinitions[0];
        // Without a summary the row collapses to zero height.
        if (_vm?.HasSummary != true)
        {
            row.Height = new GridLength(0);
            return;
        }
        // Restores 2* only from a collapsed row, so a height the user set with the splitter is
        // kept.
        if (row.Height.Value == 0)
            row.Height = new GridLength(2, GridUnitType.Star);
    }

    private void QueueRebuild()
    {
        if (_rebuildQueued) return;
        _rebuildQueued = true;
        Dispatcher.UIThread.Post(RebuildTranscript, DispatcherPriority.Background);
    }

    private void RebuildTranscript()
    {
        // Cleared first, so any change arriving after this pass queues a new rebuild.
        _rebuildQueued = false;
        var inlines = new InlineCollection();
        var lines = (_vm?.NoteLines.ToList()) ?? new List<NoteDisplayLine>();

        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];

            if (!string.IsNullOrEmpty(line.Speaker))
            {
                // The extra break before each later speaker header leaves a blank line between
                // speaker blocks.
                if (i > 0) inlines.Add(new LineBreak());
                inlines.Add(new Run(line.Speaker) { FontWeight = FontWeight.Bold });
                inlines.Add(new Run("   " + line.Time)
                {
                    Foreground = Brushes.Gray, FontSize = 11,
                });
                inlines.Add(new LineBreak());
            }

            inlines.Add(new Run(line.Text)
            {
                FontStyle = line.IsGap ? FontStyle.Italic : FontStyle.Normal,
            });

            if (!string.IsNullOrEmpty(line.Translation))
            {
                inlines.Add(new LineBreak());
                inlines.Add(new Run(line.Translation)
                {
                    FontStyle = FontStyle.Italic,
                    Foreground = TranslationBrush,
                });
            }

            // Separates this line from the next one and leaves no trailing break after the last
            // line.
            if (i < lines.Count - 1) inlines.Add(new LineBreak());
        }

        transcriptText.Inlines = inlines;
    }

    private static void AddCopyMenu(SelectableTextBlock text)
    {
        var copy = new MenuItem { Header = "Copy" };
        copy.Click += (_, _) =>
        {
            // With nothing selected, Copy takes the whole text.
            if (string.IsNullOrEmpty(text.SelectedText)) text.SelectAll();
            text.Copy();
        };
        var selectAll = new MenuItem { Header = "Select All" };
        selectAll.Click += (_, _) => text.SelectAll();
        text.ContextMenu = new ContextMenu { ItemsSource = new[] { copy, selectAll } };
    }
}
