/*
 * The platform's caption bar as CaptionBarController drives it: show rows, hide, and the user's close.
 */
namespace MeetingControl.Captions;

/// <summary>The on-screen caption bar that CaptionBarController drives.</summary>
public interface ICaptionBarView
{
    /// <summary>Shows the bar with these rows, or redraws it when it is already up.</summary>
    void Show(IReadOnlyList<CaptionRow> rows, CaptionBarStyle style, double fontSize, bool hiddenFromCapture);

    /// <summary>Takes the bar off the screen.</summary>
    void Hide();

    /// <summary>Raised when the user closes the bar with its close button.</summary>
    event Action? CloseRequested;
}
