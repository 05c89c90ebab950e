/*
 * The floating, borderless, non-activating panel that holds CaptionPanelView. It stays up when the
 * app is inactive and over full-screen apps. Show sizes it to the rows and places it at the bottom
 * centre of the main screen until the user drags it; after that only its height changes, its
 * bottom edge kept, so more rows grow upward. The view's close button reaches CloseRequested.
 */
using AppKit;
using CoreGraphics;
using MeetingControl.Captions;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>The caption bar's window.</summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class MacCaptionPanel : NSPanel
{
    private readonly CaptionPanelView _view;
    private bool _userMoved;

    public MacCaptionPanel()
        : base(new CGRect(0, 0, 900, 80), NSWindowStyle.Borderless | NSWindowStyle.NonactivatingPanel,
            NSBackingStore.Buffered, false)
    {
        Level = NSWindowLevel.Floating;
        IsOpaque = false;
        BackgroundColor = NSColor.FromSrgb(0, 0, 0, 0);
        HidesOnDeactivate = false;
        CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces | NSWindowCollectionBehavior.FullScreenAuxiliary;
        ContentView = _view = new CaptionPanelView(this);
    }

    /// <summary>Raised when the user clicks the close button.</summary>
    public event Action? CloseRequested;

    /// <summary>Sizes and places the panel for the rows, hands them to the view and brings it up.</summary>
    public void Show(IReadOnlyList<CaptionRow> rows, CaptionBarStyle style, double fontSize)
    {
        // The view's row slots (1.35 times the size, Secondary rows at 0.8) plus its 12-point margins.
        var height = 24 + rows.Sum(r => (r.Secondary ? 0.8 : 1.0) * fontSize * 1.35);
        var screen = NSScreen.MainScreen?.VisibleFrame ?? Frame;
        var width = Math.Min(900, (double)screen.Width - 40);
        SetFrame(_userMoved
            ? new CGRect(Frame.X, Frame.Y, Frame.Width, height)
            : new CGRect(screen.X + (screen.Width - width) / 2, screen.Y + 60, width, height), true);
        _view.Set(rows, style, fontSize);
        OrderFrontRegardless();
    }

    public void RaiseCloseRequested() => CloseRequested?.Invoke();

    /// <summary>The user dragged the panel: Show keeps its place from now on.</summary>
    public void UserMoved() => _userMoved = true;
}
