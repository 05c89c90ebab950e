namespace MeetingControlServer.Avalonia.Services;

/// <summary>The full-screen window in which the host picks the area to stream.</summary>
public interface IClipSelection
{
    /// <summary>Shows the full-screen selection window.</summary>
    void ShowSelectionWindow();

    /// <summary>Hides the selection window without capturing.</summary>
    void CancelSelection();

    /// <summary>
    /// Closes the selection window and returns the area that was picked, or null when there is none.
    /// </summary>
    Task<(int x, int y, int width, int height)?> CaptureAndCloseAsync();
}
