/*
 * Keeps at most one screen-clip selection window open for callers on any thread, the way
 * HighlighterOverlayManager does for the overlay: the window is made, read and closed on the
 * Avalonia UI thread. Escape closes the window itself, which counts as a cancelled selection.
 */
using Avalonia;
using Avalonia.Threading;
using MeetingControlServer.Avalonia.Views;

namespace MeetingControlServer.Avalonia.Services;

/// <summary>Manages the lifecycle of the <see cref="ClipSelectionWindow"/>.</summary>
public class ClipSelectionManager
{
    /// <summary>The one manager of the app.</summary>
    public static ClipSelectionManager Instance { get; } = new();

    /// <summary>The open window; only touched on the UI thread.</summary>
    private ClipSelectionWindow? _window;

    /// <summary>Opens the selection window, or brings the open one to the front.</summary>
    public void ShowSelectionWindow() => Dispatcher.UIThread.Post(() =>
    {
        if (_window != null)
        {
            _window.Activate();
            return;
        }
        var window = new ClipSelectionWindow();
        window.InitializeSelection();
        window.Closed += (_, _) =>
        {
            if (_window == window) _window = null;
        };
        _window = window;
        window.Show();
        window.Activate();
    });

    /// <summary>Closes the selection window without capturing.</summary>
    public void CancelSelection() => Dispatcher.UIThread.Post(() => _window?.Close());

    /// <summary>
    /// Closes the selection window and returns the selection in desktop pixels; null when no
    /// window is open (it was never shown, was cancelled, or there is no UI at all).
    /// </summary>
    public async Task<(int x, int y, int width, int height)?> CaptureAndCloseAsync()
    {
        // A headless run has no UI thread to answer.
        if (Application.Current == null) return null;
        return await Dispatcher.UIThread.InvokeAsync<(int, int, int, int)?>(() =>
        {
            var window = _window;
            if (window == null) return null;
            Rect region = window.SelectedRegion;
            double scale = window.DesktopScaling;
            PixelPoint origin = window.Position;
            window.Close();
            if (region.X < 0 || region.Y < 0 || region.Width <= 0 || region.Height <= 0) return null;
            return (origin.X + (int)Math.Round(region.X * scale),
                    origin.Y + (int)Math.Round(region.Y * scale),
                    (int)Math.Round(region.Width * scale),
                    (int)Math.Round(region.Height * scale));
        });
    }
}
