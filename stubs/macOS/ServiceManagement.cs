/*
 * Stands in for macOS's ServiceManagement: the app's login item. Registered means a file
 * (login-item) in the stand-in's folder under the home, so the state lasts from run to run.
 */
using Foundation;
using MacOS.Stubs;

namespace ServiceManagement;

public enum SMAppServiceStatus : long
{
    NotRegistered = 0,
    Enabled = 1,
}

/// <summary>A service the system starts for the app; only the main app here.</summary>
public class SMAppService : NSObject
{
    private static string Marker => Path.Combine(StandIn.Folder, "login-item");

    public static SMAppService MainApp { get; } = new();

    /// <summary>Read from the folder at every call, like the system's own answer.</summary>
    public SMAppServiceStatus Status =>
        File.Exists(Marker) ? SMAppServiceStatus.Enabled : SMAppServiceStatus.NotRegistered;

    /// <summary>Makes the app a login item.</summary>
    public bool Register(out NSError? error)
    {
        error = null;
        File.WriteAllText(Marker, "enabled\n");
        return true;
    }

    /// <summary>Removes the login item; false with an error when there was none.</summary>
    public bool Unregister(out NSError? error)
    {
        error = File.Exists(Marker) ? null : new NSError("Operation not permitted: the app is not registered");
        File.Delete(Marker);
        return error is null;
    }
}
