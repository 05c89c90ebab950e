/*
 * The desktop program as the job tests run it: the program's App on Avalonia's headless platform,
 * with HOME, the notes folder and the test-run hooks pointed at a temporary folder before anything
 * reads them (the phone job tests share it). One main window and view model (so one gRPC server on
 * the fixed ports) serve every desktop test; it is made the way App does it, under a lifetime that
 * records a quit instead of ending the process, and its first-launch questions are answered as a
 * person would.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.ReactiveUI;
using MeetingControlProto;
using MeetingControlServer.Avalonia;
using MeetingControlServer.Avalonia.Platforms.macOS;
using MeetingControlServer.Avalonia.Services;
using MeetingControlServer.Avalonia.ViewModels;
using MeetingControlServer.Avalonia.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MeetingControl.Tests.Jobs.DesktopHost))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace MeetingControl.Tests.Jobs;

/// <summary>The shared desktop program and the helpers that drive its windows.</summary>
public sealed class DesktopHost
{
    /// <summary>The temporary HOME; the notes and the test hooks' folders sit in it too.</summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("mc-desktop-").FullName;
    /// <summary>Everything the process printed, for the lines the program prints as test hooks.</summary>
    public static readonly Tee Printed = new(Console.Out);
    public const string NewerFeed = """{"version":"99.0","url":"https://site.example/mc-99.dmg"}""";

    private static Task<DesktopHost>? _shared;
    private static GrpcServerManager? _server;

    [ModuleInitializer]
    internal static void PointAtTemp()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("MC_NOTES_DIR", Path.Combine(Root, "notes"));
        Environment.SetEnvironmentVariable("MC_TEST_RUN", "1");
        Environment.SetEnvironmentVariable("MC_TEST_UPDATE_FEED", NewerFeed);
        Environment.SetEnvironmentVariable("MC_DEMO_TAB", "settings");
        Environment.SetEnvironmentVariable("MACOS_STUB_DISPLAY", "800x600");
        Console.SetOut(Printed);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            _server?.StopServer();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        };
    }

    /// <summary>
    /// The program's builder with the headless platform in place of the desktop's, and the quit
    /// recorder as its lifetime (set where StartWithClassicDesktopLifetime would set Avalonia's).
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .UseReactiveUI();
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, QuitLifetime.Create());
        return builder;
    }

    public required App App { get; init; }
    public required QuitLifetime Lifetime { get; init; }
    public required MainWindow Window { get; init; }
    public required MainWindowViewModel Vm { get; init; }
    public required GrpcServerManager Server { get; init; }
    public required IScreenRecorder Recorder { get; init; }
    /// <summary>The page the window opened on.</summary>
    public required MeetingControl.Navigation.HostPage FirstPage { get; init; }
    /// <summary>The windows the first launch opened, in order: type and text.</summary>
    public List<string> Asked { get; } = [];
    /// <summary>Whether a pairing that came in first was still waiting while the terms were up.</summary>
    public bool PairingHeldByTerms { get; private set; }
    public PairStatus EarlyPairing { get; private set; }
    /// <summary>Every window opened since the start, in order.</summary>
    public static List<Window> Opened { get; } = [];

    /// <summary>The shared program, started by the first test that asks (on the UI thread).</summary>
    public static Task<DesktopHost> Shared => _shared ??= StartAsync();

    private static async Task<DesktopHost> StartAsync()
    {
        Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => Opened.Add((Window)s!));
        var app = (App)Application.Current!;
        var lifetime = (QuitLifetime)app.ApplicationLifetime!;
        var window = (MainWindow)lifetime.MainWindow!;
        var vm = (MainWindowViewModel)window.DataContext!;
        var host = new DesktopHost
        {
            App = app, Lifetime = lifetime, Window = window, Vm = vm, FirstPage = vm.SelectedPage,
            Server = _server = (GrpcServerManager)Field(vm, "_grpcServerManager"),
            Recorder = (IScreenRecorder)Field(vm, "_recordingService"),
        };
        // A phone that asks to pair before the person has seen the terms.
        var pairing = host.Server.Pairing.PairAsync(
            new DeviceProfile { DeviceId = "early-phone", DeviceName = "Early Phone", DeviceType = "iPhone" },
            host.Server.Pairing.Tokens.Current(DateTime.UtcNow));
        window.Show();
        var answered = new HashSet<Window> { window };
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!host.Asked.Any(a => a.Contains("is available")) && DateTime.UtcNow < deadline)
        {
            var next = Opened.FirstOrDefault(w => w.IsVisible && answered.Add(w));
            if (next is null) { await Task.Delay(50); continue; }
            host.Asked.Add(next.GetType().Name + ": " + TextOf(next));
            if (next is TermsWindow) host.PairingHeldByTerms = !pairing.IsCompleted;
            Press(next, b => next is TermsWindow ? b.IsDefault : b.IsCancel);
        }
        host.EarlyPairing = (await pairing).Status;
        Feed($$"""{"version":"{{vm.AppVersion}}","url":"https://site.example/mc.dmg"}""");
        return host;
    }

    /// <summary>The update feed the next check reads.</summary>
    public static void Feed(string text) => Environment.SetEnvironmentVariable("MC_TEST_UPDATE_FEED", text);

    private static object Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>Every text the window shows, one a line.</summary>
    public static string TextOf(Window window) => string.Join("\n",
        window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>Clicks the window's button that matches, as a person would.</summary>
    public static void Press(Window window, Func<Button, bool> which) =>
        window.GetLogicalDescendants().OfType<Button>().First(which).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Press(Window window, string label) => Press(window, b => b.Content as string == label);

    /// <summary>Waits for a new visible window of that type, opened after <paramref name="after"/> others.</summary>
    public static async Task<T> NextWindow<T>(int after) where T : Window
    {
        await Until(() => Opened.Skip(after).OfType<T>().Any(w => w.IsVisible));
        return Opened.Skip(after).OfType<T>().First(w => w.IsVisible);
    }

    /// <summary>Waits (letting the UI thread run) up to 15 s until the condition holds, then asserts it.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var end = DateTime.UtcNow.AddSeconds(15); !condition() && DateTime.UtcNow < end;)
            await Task.Delay(25);
        Assert.True(condition());
    }
}

/// <summary>
/// A desktop lifetime that records a quit instead of ending the test process (Avalonia's own would
/// shut the shared dispatcher down). Avalonia marks the interface not for user code, so it is
/// implemented at run time.
/// </summary>
public class QuitLifetime : DispatchProxy
{
    private EventHandler<ShutdownRequestedEventArgs>? _requested;
    public Window? MainWindow { get; private set; }
    /// <summary>Quits that went through, shutdowns, and whether a recording ran at the shutdown.</summary>
    public int Quits, Shutdowns;
    public bool RecordingAtShutdown;

    public static QuitLifetime Create() => (QuitLifetime)(object)Create<IClassicDesktopStyleApplicationLifetime, QuitLifetime>();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (method!.Name)
        {
            case "set_MainWindow": MainWindow = (Window?)args![0]; break;
            case "get_MainWindow": return MainWindow;
            case "add_ShutdownRequested": _requested += (EventHandler<ShutdownRequestedEventArgs>?)args![0]; break;
            case "TryShutdown":
                var e = new ShutdownRequestedEventArgs();
                _requested?.Invoke(this, e);
                if (!e.Cancel) Quits++;
                return !e.Cancel;
            case "Shutdown":
                RecordingAtShutdown = ScreenRecorder.Current?.IsRecording == true;
                Shutdowns++;
                break;
        }
        return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
}

/// <summary>Writes through to the console and keeps a copy.</summary>
public sealed class Tee(TextWriter console) : TextWriter
{
    private readonly StringBuilder _seen = new();
    public override Encoding Encoding => console.Encoding;
    public override void Write(char value) { lock (_seen) _seen.Append(value); console.Write(value); }
    public override void Write(string? value) { lock (_seen) _seen.Append(value); console.Write(value); }
    public override string ToString() { lock (_seen) return _seen.ToString(); }
}
