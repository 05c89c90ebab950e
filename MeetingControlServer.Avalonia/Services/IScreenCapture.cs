/*
 * Declares whole-screen and region grabs, each returned as a nullable byte array, plus the list of
 * available screens.
 */
using MeetingControlServer.Avalonia.Platforms.macOS;

namespace MeetingControlServer.Avalonia.Services;

/// <summary>The grab the host makes of what it is showing.</summary>
public interface IScreenCapture
{
    Task<byte[]?> CaptureScreenAsync();
    Task<byte[]?> CaptureRegionAsync(int x, int y, int width, int height);
    Task<IEnumerable<ScreenInfo>> GetAvailableScreensAsync();
}
