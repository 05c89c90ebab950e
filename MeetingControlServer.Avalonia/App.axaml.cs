/*
 * Runs the desktop app's lifetime. It builds the main window and keeps the process alive when that
 * window closes, and it installs a tray icon whose menu shows the window, toggles live captions
 * and quits. Every quit path (the tray Quit item, the static Quit method and SIGTERM) ends in
 * TryShutdown. The ShutdownRequested handler can then cancel that first request, stop and save an
 * active recording, and shut down for real, with _quitSave letting the second pass
 * through. A sleep observer saves a recording the same way, and the About menu item opens one
 * reusable window showing the version.
 */
using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AppKit;
using Avalonia.Platform;
using Avalonia.Threading;
using Foundation;
using MeetingControl.Captions;
using MeetingControlServer.Avalonia.ViewModels;
using MeetingControlServer.Avalonia.Platforms.macOS;
using MeetingControlServer.Avalonia.Services;

namespace MeetingControlServer.Avalonia
{
    public class App : Application
    {
        /// <summary>
        /// Created once during framework initialization and never replaced; Closing hides it rather
        /// than destroying it, so ShowWindow brings back this same instance with its view model.
        /// </summary>
        private MainWindow? _mainWindow;
        private TrayIcon? _trayIcon;
        /// <summary>
        /// Null while no About window is open; the Closed handler resets it so the next click
        /// builds a fresh window.
        /// </summary>
        private Window? _aboutWindow;
        /// <summary>
        /// The quit-time save, set when it starts, so the Shutdown issued after the save is not
        /// cancelled again and a repeated quit request during the save is not handled twice but
        /// cancelled while it runs.
        /// </summary>
        private Task<bool>? _quitSave;
        /// <summary>
        /// Kept in a field so the registration stays referenced for the app's lifetime; disposing
        /// it would remove the SIGTERM handler.
        /// </summary>
        private System.Runtime.InteropServices.PosixSignalRegistration? _terminate;

        public override void Initialize()
        {
            // Loading the XAML applies the Fluent theme and attaches the native application menu
            // whose About item calls About_OnClick.
            AvaloniaXamlLoader.Load(this);

            Name = "Live Companion Desktop";

            Console.WriteLine("[App] Application.Initialize completed");
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Only the classic desktop lifetime gets the window, tray and shutdown hooks; under
            // any other lifetime none of this setup runs.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                _mainWindow = new MainWindow
                {
                    DataContext = new MainWindowViewModel()
                };
                desktop.MainWindow = _mainWindow;

                // Closing the window hides it (the app keeps running in the
                // tray) — except when the application or the OS shuts down.
                _mainWindow.Closing += (sender, e) =>
                {
                    // Shutdown-driven closes must go through, since cancelling them here would
                    // stop the app and the OS from ever quitting.
                    if (e.CloseReason == WindowCloseReason.ApplicationShutdown
                        || e.CloseReason == WindowCloseReason.OSShutdown)
                    {
                        return;
                    }
                    // A user close is cancelled and turned into a hide, so the window and its
                    // state survive for the next ShowWindow.
                    e.Cancel = true;
                    _mainWindow.Hide();
                };

                // Closing the last visible window must NOT terminate the app:
                // we're a menu-bar/tray app — closing the window just hides it
                // and the tray icon brings it back.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // All quit paths funnel through ShutdownRequested, where an
                // active recording is stopped and saved first.
                desktop.ShutdownRequested += OnShutdownRequested;

                // Before the system sleeps, stop and save an active recording.
                NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(
                    NSWorkspace.WillSleepNotification,
                    _ => RecordingExit.StopAndSaveAsync(
                        ScreenRecorder.Current, "sleeping", TimeSpan.FromSeconds(15)).Wait(TimeSpan.FromSeconds(16)));
                // Cancelling the signal stops the runtime's default termination. The quit is
                // posted to the UI thread, where lifetime and window calls belong, and then takes
                // the same ShutdownRequested path as a menu quit.
                _terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(
                    System.Runtime.InteropServices.PosixSignal.SIGTERM,
                    signal =>
                    {
                        // SIGTERM default action is terminate; handle gracefully.
                        signal.Cancel = true;
                        Console.WriteLine("[App] SIGTERM: quitting");
                        Dispatcher.UIThread.Post(QuitApplication);
                    });

                // Tray setup catches its own errors, so a failure such as a missing icon asset
                // leaves the app running without a tray icon.
                SetupTrayIcon();

                // On macOS, a Reopen activation comes from clicking the Dock icon while the app
                // runs, which brings back a window hidden by closing it.
                if (Application.Current?.TryGetFeature<IActivatableLifetime>() is { } activatableLifetime)
                {
                    activatableLifetime.Activated += (_, e) =>
                    {
                        if (e.Kind == ActivationKind.Reopen)
                        {
                            ShowWindow();
                        }
                    };
                }
            }

            base.OnFrameworkInitializationCompleted();
        }

        private void About_OnClick(object? sender, EventArgs e)
        {
            // Only one About window exists at a time; a second click just brings the open one to
            // the front.
            if (_aboutWindow is not null)
            {
                _aboutWindow.Activate();
                return;
            }

            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? assembly.GetName().Version?.ToString() ?? "1.0.0";
            var plusIndex = version.IndexOf('+');
            if (plusIndex >= 0) version = version[..plusIndex];

            _aboutWindow = new Window
            {
                Title = "About Live Companion Desktop",
                Width = 380,
                Height = 200,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new StackPanel
                {
                    Margin = new Thickness(24),
                    Spacing = 6,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Live Companion Desktop",
                            FontSize = 18,
                            FontWeight = FontWeight.Bold,
                            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "Version " + version,
                            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                            Opacity = 0.8
                        },
                        new TextBlock
                        {
                            Text = "© priraTra System LLC",
                            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                            Opacity = 0.6
                        }
                    }
                }
            };

            // Clearing the field on close lets the next click build a new window instead of
            // activating a closed one.
            _aboutWindow.Closed += (_, _) => _aboutWindow = null;
            _aboutWindow.Show();
            _aboutWindow.Activate();
        }

        private void SetupTrayIcon()
        {
            try
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                // The icon is an embedded Avalonia resource located through the running assembly's
                // name, so renaming the assembly changes this URI.
                var iconUri = new Uri($"avares://{assemblyName}/Assets/trayicon.png");

                using var asset = AssetLoader.Open(iconUri);
                var bitmap = new Bitmap(asset);
                var icon = new WindowIcon(bitmap);

                // Created hidden and made visible only after its menu and handlers are attached.
                _trayIcon = new TrayIcon
                {
                    Icon = icon,
                    ToolTipText = "Live Companion Desktop",
                    IsVisible = false
                };
                // Template mode lets macOS recolour the icon for light and dark menu bars from the
                // image's alpha.
                MacOSProperties.SetIsTemplateIcon(_trayIcon, true);

                var menu = new NativeMenu();

                var showItem = new NativeMenuItem("Show Live Companion Desktop");
                showItem.Click += (_, _) => ShowWindow();
                menu.Add(showItem);

                // Stays hidden until the caption bar reports itself active; Refresh flips its
                // header between Show and Hide to match the user's choice.
                var captionsItem = new NativeMenuItem("Hide Live Captions") { IsVisible = false };
                captionsItem.Click += (_, _) =>
                {
                    // The controller may not exist yet, so a click before it is created does
                    // nothing.
                    var captions = GrpcServerManager.CaptionBar;
                    if (captions is null)
                    {
                        return;
                    }
                    if (captions.HiddenByUser)
                    {
                        captions.ShowByUser();
                    }
                    else
                    {
                        captions.HideByUser();
                    }
                };
                menu.Add(captionsItem);

                // Poll until the caption bar controller exists, then track
                // its state changes.
                DispatcherTimer.Run(() =>
                {
                    // The controller is read afresh on each refresh rather than captured, so
                    // Refresh always reflects the current GrpcServerManager.CaptionBar.
                    CaptionBarController? GetController() => GrpcServerManager.CaptionBar;
                    void Refresh ()
                    {
                        var controller = GetController();
                        // With IsActive true and HiddenByUser false the item shows as "Hide Live
                        // Captions"; with a null controller both comparisons are false, so the
                        // item is hidden.
                        captionsItem.IsVisible = controller?.IsActive == true;
                        captionsItem.Header = controller?.HiddenByUser == true
                            ? "Show Live Captions"
                            : "Hide Live Captions";
                    }
                    var captions = GetController();
                    if (captions is null)
                    {
                        // Created a moment after launch: retry until it exists.
                        return true;
                    }
                    // Refresh is posted to the UI thread so the menu items are only touched there,
                    // whatever thread raises Changed.
                    captions.Changed += () => Dispatcher.UIThread.Post(Refresh);
                    Refresh();
                    // Returning false stops the one-second timer, so the Changed subscription is
                    // made only once.
                    return false;
                }, TimeSpan.FromSeconds(1));

                var quitItem = new NativeMenuItem("Quit");
                quitItem.Click += (_, _) => QuitApplication();
                menu.Add(quitItem);

                _trayIcon.Menu = menu;
                _trayIcon.Clicked += (_, _) => ShowWindow();

                // The icon collection is attached to the application rather than a window, so the
                // tray icon remains while the main window is hidden.
                var trayIcons = new TrayIcons();
                trayIcons.Add(_trayIcon);
                TrayIcon.SetIcons(this, trayIcons);
                _trayIcon.IsVisible = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TrayIcon] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Shared by the tray click, the Show menu item and Dock reopen; a minimized window is also
        /// set back to Normal so it actually appears.
        /// </summary>
        private void ShowWindow()
        {
            if (_mainWindow != null)
            {
                _mainWindow.Show();
                _mainWindow.Activate();
                if (_mainWindow.WindowState == WindowState.Minimized)
                {
                    _mainWindow.WindowState = WindowState.Normal;
                }
            }
        }

        /// <summary>
        /// Static entry so code without an App reference can request a quit; it does nothing when
        /// the current application is not this App.
        /// </summary>
        internal static void Quit() => (Application.Current as App)?.QuitApplication();

        private void QuitApplication()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Flows through ShutdownRequested (the recording safety net).
                desktop.TryShutdown();
            }
        }

        /// <summary>
        /// Trace: the first quit while recording cancels shutdown, keeps the save in _quitSave
        /// and awaits it with a 20-second limit. It then calls Shutdown, and when this handler is
        /// raised again the finished save makes it return, so the quit proceeds; a request raised
        /// while the save still runs is cancelled. With no active recording it returns at once
        /// and the original request continues.
        /// </summary>
        private async void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
        {
            if (_quitSave != null || ScreenRecorder.Current?.IsRecording != true)
            {
                if (_quitSave?.IsCompleted == false)
                {
                    e.Cancel = true;
                }
                return;
            }

            e.Cancel = true;
            await (_quitSave = RecordingExit.StopAndSaveAsync(
                ScreenRecorder.Current, "quitting", TimeSpan.FromSeconds(20)));
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        }
    }
}
