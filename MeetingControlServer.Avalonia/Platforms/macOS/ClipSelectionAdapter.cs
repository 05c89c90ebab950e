/*
 * Forwards showing, cancelling and capturing a screen-region selection to the shared
 * ClipSelectionManager instance.
 */
using System.Threading.Tasks;
using MeetingControlServer.Avalonia.Services;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

// Thin wrapper over the singleton; excluded from coverage.
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class ClipSelectionAdapter : IClipSelection
{
    public void ShowSelectionWindow() => ClipSelectionManager.Instance.ShowSelectionWindow();
    public void CancelSelection() => ClipSelectionManager.Instance.CancelSelection();
    /// <summary>
    /// Returns the manager's result unchanged: a rectangle as X, Y, Width and Height, or null.
    /// </summary>
    public async Task<(int x, int y, int width, int height)?> CaptureAndCloseAsync() =>
        await ClipSelectionManager.Instance.CaptureAndCloseAsync();
}
