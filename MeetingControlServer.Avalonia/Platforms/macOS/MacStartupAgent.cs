/*
 * Turns launch-at-login on or off by registering or unregistering the main app with SMAppService,
 * and reads the state back from the OS on every query rather than keeping a copy. SetEnabled
 * reports whether the OS ended up in the requested state. MigrateLegacyAgent depends on
 * SetEnabled: when the old plist exists, it deletes it and then turns the login item on. Every
 * entry point catches its own exceptions, logs them to the console and falls back to a false or
 * no-op result.
 */
using System;
using System.IO;
using Foundation;
using ServiceManagement;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>
/// Start-at-login on macOS through the native ServiceManagement API:
/// <c>SMAppService.mainAppService</c>.
///
/// The enabled state lives in the OS itself
/// (System Settings -> General -> Login Items) rather than in a LaunchAgent
/// plist, and it's toggled in-process — no launchctl, no plist. Status can also
/// be flipped by the user from the System Settings UI, which is why
/// <see cref="IsEnabled"/> reads it live from the framework every time (never cached).
/// </summary>
public static class MacStartupAgent
{
#pragma warning disable CS0414
    private const bool TestMode = false;
#pragma warning restore CS0414

    /// <summary>Legacy LaunchAgent plist left behind by older builds.</summary>
    private static string LegacyPlistPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "LaunchAgents", "com.cyberia.livecompanion.launchatlogin.plist");

    /// <summary>Registration is a live OS API once we're running on macOS.</summary>
    public static bool IsSupported => true;

    /// <summary>
    /// Reads the OS's own answer to "will this app launch at login?" — fresh
    /// every call, since the user can disable it in System Settings too.
    /// Never throws; an OS-level error reads as "not enabled".
    /// </summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                // Only Enabled counts as on; every other status, such as NotRegistered or
                // RequiresApproval, reads as off.
                return SMAppService.MainApp.Status == SMAppServiceStatus.Enabled;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MacStartupAgent] Status error: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Registers or unregisters the main app as a login item.
    /// Returns the operation's result (turning off an app that was never
    /// registered counts as success, since the end state is what was asked).
    /// </summary>
    public static bool SetEnabled(bool enabled)
    {
        try
        {
            // Declared outside the ternary because each branch assigns it through its own out
            // call, and the refusal log below reads it.
            NSError? regError;
            var ok = enabled
                ? SMAppService.MainApp.Register(out regError)
                : SMAppService.MainApp.Unregister(out regError);

            // This applies only to the disable path: a failed Register is never turned into
            // success. Example: the user switches the option off when the app was never
            // registered, so Unregister returns false, Status is NotRegistered, and the result is
            // true.
            if (!ok && !enabled && SMAppService.MainApp.Status == SMAppServiceStatus.NotRegistered)
                ok = true; // already off — that's the state the caller asked for

            if (ok)
                Console.WriteLine($"[MacStartupAgent] Start at login {(enabled ? "on" : "off")}");
            else
                Console.WriteLine($"[MacStartupAgent] Start at login {(enabled ? "on" : "off")} refused: {regError?.LocalizedDescription}");
            return ok;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacStartupAgent] SetEnabled({enabled}) error: {ex.Message}");
            // An exception from the binding is reported as a refusal, the same as a false result
            // from Register or Unregister.
            return false;
        }
    }

    /// <summary>
    /// Picks up after older builds, whose enabling went through a
    /// LaunchAgent plist in ~/Library/LaunchAgents. If that file is there,
    /// removes the now-dead plist and registers the login item, once — gated
    /// on the plist's existence, so later runs find nothing to migrate.
    /// </summary>
    public static void MigrateLegacyAgent()
    {
        try
        {
            if (!File.Exists(LegacyPlistPath))
                return;

            // The plist is deleted before registering, so this launch is the only migration
            // attempt, whatever SetEnabled returns.
            File.Delete(LegacyPlistPath);
            SetEnabled(true);
            Console.WriteLine("[MacStartupAgent] The old LaunchAgent is now a login item");
        }
        catch (Exception ex)
        {
            // If the delete throws, SetEnabled is never reached and the plist stays, so the next
            // run tries the migration again.
            Console.WriteLine($"[MacStartupAgent] Migration error: {ex.Message}");
        }
    }
}
