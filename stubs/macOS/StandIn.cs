/*
 * Stands in for macOS: what the stand-in frameworks share. State that macOS would keep (the login
 * item and the like) lives in one folder under the user's home, so it lasts from run to run, and
 * the one stand-in display has a size that MACOS_STUB_DISPLAY ("WIDTHxHEIGHT") can set.
 */
namespace MacOS.Stubs;

/// <summary>The stand-in host's state folder and display.</summary>
internal static class StandIn
{
    /// <summary>~/.local/share/macos-stub, made on first use.</summary>
    public static string Folder => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "macos-stub")).FullName;

    /// <summary>The display size in pixels; 1920x1080 unless MACOS_STUB_DISPLAY gives another.</summary>
    public static (int Width, int Height) DisplaySize
    {
        get
        {
            var parts = (Environment.GetEnvironmentVariable("MACOS_STUB_DISPLAY") ?? "").Split('x');
            return parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h)
                   && w > 0 && h > 0 ? (w, h) : (1920, 1080);
        }
    }
}
