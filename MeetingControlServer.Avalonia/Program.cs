/*
 * Starts the host either as the Avalonia desktop app or, with --headless or MC_HEADLESS=1, as a
 * windowless gRPC pairing server that blocks until Ctrl+C, SIGTERM or process exit. Main sets demo
 * mode and starts crash reporting before choosing a path, so both paths share them;
 * RunHeadlessServer reads DemoMode, so that flag must be set first. Any exception that escapes
 * startup is written to the console and rethrown.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using System;
using MeetingControlServer.Avalonia.Services;
using MeetingControlServer.Avalonia.Views;

namespace MeetingControlServer.Avalonia;

class Program
{
    /// <summary>
    /// True when the app was launched with <c>--demo</c> or <c>MC_DEMO=1</c>.
    /// </summary>
    public static bool DemoMode { get; private set; }

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // UI code until after Avalonia has been started by the AppBuilder.
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            Console.WriteLine("Starting MeetingControlServer.Avalonia...");
            Console.WriteLine($"Args: {string.Join(", ", args)}");
            Console.WriteLine($"OS: {Environment.OSVersion}");
            // Demo mode is on when the exact argument --demo appears anywhere in args, or when
            // MC_DEMO is exactly "1"; other values such as "true" leave it off.
            DemoMode = Array.IndexOf(args, "--demo") >= 0
                       || Environment.GetEnvironmentVariable("MC_DEMO") == "1";
            HostCrashReporting.Initialize();

            // `--headless` / MC_HEADLESS=1 runs just the pairing gRPC server
            // with no window.
            if (Array.IndexOf(args, "--headless") >= 0
                || Environment.GetEnvironmentVariable("MC_HEADLESS") == "1")
            {
                RunHeadlessServer();
                return;
            }

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            HostCrashReporting.Close();
            Console.WriteLine("Application exited normally.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Fatal error: {ex.Message}");
            Console.WriteLine($"Stack trace: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
            }
            // A bare throw keeps the original stack trace after the console logging above.
            throw;
        }
    }

    // Headless: run the pairing gRPC server alone. Blocks until Ctrl+C,
    // SIGTERM or process exit, then stops the server, closes crash reporting and removes
    // the paired file.
    static void RunHeadlessServer()
    {
        string machineName = DemoMode ? "Studio-Mac" : Environment.MachineName;
        // A fresh GUID per run names both the host device and the paired file, so headless runs at
        // the same time write separate files in the temp folder.
        string deviceId = Guid.NewGuid().ToString();
        string pairedFile = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), $"mc-headless-paired-{deviceId}.json");
        var server = new GrpcServerManager(deviceId, machineName, pairedFile);
        server.EnableCaptionBar = false;  // no window to receive the caption events

        if (!server.StartServer(0))
        {
            Console.WriteLine("[Headless] Failed to start the gRPC server.");
            Environment.Exit(1);
            return;
        }

        Console.WriteLine("[Headless] gRPC server running (Ctrl+C to stop).");
        Console.WriteLine($"MC_HOST_DEVICE_ID {deviceId}");
        // Calls Tokens.Current with the current UTC time every 30 seconds and discards the result,
        // with the first call 30 seconds after start. The using declaration disposes the timer
        // only when the method returns, after the cleanup below.
        using var tokenTicker = new System.Threading.Timer(
            _ => server.Pairing.Tokens.Current(DateTime.UtcNow),
            null,
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(30));
        var stop = new System.Threading.ManualResetEventSlim(false);
        var stopped = new System.Threading.ManualResetEventSlim(false);
        // Setting e.Cancel keeps Ctrl+C from ending the process at once, so the wait below returns
        // and the cleanup steps after it run.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        // The runtime exits once this handler returns, so it waits for the cleanup below.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { stop.Set(); stopped.Wait(); };
        // The web host's console lifetime cancels SIGTERM's exit, so ProcessExit never comes: end the wait here too.
        using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.Set(); });
        stop.Wait();

        server.StopServer();
        HostCrashReporting.Close();
        // Only IOException is swallowed; other failures while deleting the file reach the catch in
        // Main.
        try { System.IO.File.Delete(pairedFile); } catch (System.IO.IOException) { }
        stopped.Set();
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace()
            .UseReactiveUI()
            .With(new MacOSPlatformOptions { ShowInDock = true });
}
