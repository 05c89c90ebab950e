/*
 * Declares the frame overlay: colour as three bytes, opacity as a percentage, and an optional
 * spotlight mode.
 */
namespace MeetingControlServer.Avalonia.Services;

/// <summary>A frame drawn around the host's screens.</summary>
public interface IHighlighter
{
    bool IsActive { get; }
    bool IsSpotlight { get; }
    void Show(byte red, byte green, byte blue, int opacityPercent, bool spotlight);
    void Hide();
}
