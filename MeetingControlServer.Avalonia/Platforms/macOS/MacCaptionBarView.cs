/*
 * The caption bar on macOS: shows and hides MacCaptionPanel on the main thread (the panel is made
 * on the first Show), keeps it out of screen capture and sharing when asked, and passes the
 * panel's close request on.
 */
using AppKit;
using MeetingControl.Captions;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>ICaptionBarView over an AppKit panel.</summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public sealed class MacCaptionBarView : ICaptionBarView
{
    /// <summary>Touched on the main thread only.</summary>
    private MacCaptionPanel? _panel;

    public event Action? CloseRequested;

    public void Show(IReadOnlyList<CaptionRow> rows, CaptionBarStyle style, double fontSize, bool hiddenFromCapture) =>
        NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
        {
            if (_panel is null)
            {
                _panel = new MacCaptionPanel();
                _panel.CloseRequested += () => CloseRequested?.Invoke();
            }
            _panel.SharingType = hiddenFromCapture ? NSWindowSharingType.None : NSWindowSharingType.ReadOnly;
            _panel.Show(rows, style, fontSize);
        });

    public void Hide() => NSApplication.SharedApplication.BeginInvokeOnMainThread(() => _panel?.OrderOut(null));
}
