/*
 * Grabs the main display, or a region of it, as PNG through ScreenCaptureKit's screenshot API and
 * lists the displays. A region is clipped to the display first; one that falls outside it gives
 * an empty array. Failures are logged: null for the whole screen, empty for a region.
 */
using AppKit;
using CoreGraphics;
using MeetingControlServer.Avalonia.Services;
using ScreenCaptureKit;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>macOS implementation of the screenshot and clip grabs.</summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public sealed class MacScreenCapture : IScreenCapture
{
    public async Task<byte[]?> CaptureScreenAsync()
    {
        try
        {
            var display = (await SCShareableContent.GetShareableContentAsync()).Displays.First();
            return await CaptureAsync(display, new SCStreamConfiguration
            {
                Width = (nuint)display.Width,
                Height = (nuint)display.Height,
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacScreenCapture] Screen capture failed: {ex.Message}");
            return null;
        }
    }

    public async Task<byte[]?> CaptureRegionAsync(int x, int y, int width, int height)
    {
        try
        {
            var display = (await SCShareableContent.GetShareableContentAsync()).Displays.First();
            int left = Math.Max(x, 0), top = Math.Max(y, 0);
            int right = (int)Math.Min((long)x + width, display.Width), bottom = (int)Math.Min((long)y + height, display.Height);
            if (right <= left || bottom <= top)
                return [];
            return await CaptureAsync(display, new SCStreamConfiguration
            {
                SourceRect = new CGRect(left, top, right - left, bottom - top),
                Width = (nuint)(right - left),
                Height = (nuint)(bottom - top),
            }) ?? [];
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacScreenCapture] Region capture failed: {ex.Message}");
            return [];
        }
    }

    /// <summary>The first display is the main one.</summary>
    public async Task<IEnumerable<ScreenInfo>> GetAvailableScreensAsync()
    {
        var content = await SCShareableContent.GetShareableContentAsync();
        return content.Displays
            .Select((d, i) => new ScreenInfo(i, $"Display {i + 1}", (int)d.Width, (int)d.Height, i == 0))
            .ToList();
    }

    private static async Task<byte[]?> CaptureAsync(SCDisplay display, SCStreamConfiguration config)
    {
        using var image = await SCScreenshotManager.CaptureImageAsync(
            new SCContentFilter(display, [], SCContentFilterOption.Exclude), config);
        using var bitmap = new NSBitmapImageRep(image);
        return bitmap.RepresentationUsingTypeProperties(NSBitmapImageFileType.Png)?.ToArray();
    }
}
