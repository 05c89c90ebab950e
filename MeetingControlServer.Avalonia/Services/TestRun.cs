/*
 * The hooks by which a test drives what would otherwise need a person at a dialog. All are set by
 * environment variables: MC_TEST_RUN=1 (open nothing, only print what would open),
 * MC_TEST_PICKED_FOLDER (the folder a folder picker returns), MC_TEST_UPDATE_FEED (the update feed's
 * text) and MC_TEST_SAVE_FOLDER (where a note is saved without a dialog).
 */
using System.ComponentModel;
using System.Diagnostics;

namespace MeetingControlServer.Avalonia.Services;

/// <summary>Test hooks; each is inactive (null) when its variable is unset.</summary>
public static class TestRun
{
    private static bool IsTestRun => Environment.GetEnvironmentVariable("MC_TEST_RUN") == "1";

    /// <summary>The folder a test picks in place of the folder picker.</summary>
    public static string? PickedFolder => Variable("MC_TEST_PICKED_FOLDER");

    /// <summary>The update feed's text in place of the download.</summary>
    public static string? UpdateFeed => Variable("MC_TEST_UPDATE_FEED");

    /// <summary>The folder a note is saved into in place of the save dialog.</summary>
    public static string? SaveFolder => Variable("MC_TEST_SAVE_FOLDER");

    /// <summary>
    /// Opens a file, folder or web address with macOS `open`. A test run, or a machine without
    /// `open`, only prints what would be opened.
    /// </summary>
    public static void Open(string pathOrUrl)
    {
        if (!IsTestRun)
        {
            try
            {
                Process.Start("open", new[] { pathOrUrl })?.Dispose();
                return;
            }
            catch (Win32Exception) { }
        }
        Console.WriteLine($"[Open] {pathOrUrl}");
    }

    private static string? Variable(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
