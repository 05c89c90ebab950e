/*
 * Forwards highlighter state and commands to the shared HighlighterOverlayManager instance, so the
 * service layer works with plain bytes instead of Avalonia colours.
 */
using Avalonia.Media;
using MeetingControlServer.Avalonia.Services;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

// Thin wrapper over the shared overlay singleton; excluded from coverage.
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class HighlighterAdapter : IHighlighter
{
    public bool IsActive => HighlighterOverlayManager.Instance.IsActive;
    public bool IsSpotlight => HighlighterOverlayManager.Instance.IsSpotlight;

    /// <summary>
    /// The three bytes become an opaque Avalonia colour; opacity and spotlight mode are passed on
    /// as given.
    /// </summary>
    public void Show(byte red, byte green, byte blue, int opacityPercent, bool spotlight) =>
        HighlighterOverlayManager.Instance
            .ShowHighlighter(Color.FromRgb(red, green, blue), opacityPercent, spotlight);

    public void Hide() => HighlighterOverlayManager.Instance.HideHighlighter();
}
