/*
 * Immutable description of one attached display.
 */
namespace MeetingControlServer.Avalonia.Platforms.macOS;

public record ScreenInfo(int Id, string Name, int Width, int Height, bool IsPrimary);
