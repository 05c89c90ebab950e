/*
 * Drives the main window of the macOS host: the constructor builds the server manager, address
 * watcher, screen recorder and pairing token timer, and posts all of their events onto the UI
 * thread before any bound state changes. The server's pairing token, certificate fingerprint and
 * the reachable address go into a JSON payload that is drawn as a QR code, and the code is redrawn
 * whenever the token or the address changes. A task completion source shared by the terms question
 * and the pairing prompt holds every incoming pairing until the terms are agreed. After the view
 * calls SetParentWindow, the terms question, the start-at-login question and the launch update
 * check run in that order.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using MeetingControlProto;
using ReactiveUI;
using MeetingControlServer.Avalonia.Platforms.macOS;
using MeetingControlServer.Avalonia.Services;
using MeetingControlServer.Avalonia.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using Foundation;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MeetingControl.Legal;
using MeetingControl.Navigation;
using MeetingControl.Notes;
using MeetingControl.Security;
using MeetingControl.Services;
using System.Text.Json;

namespace MeetingControlServer.Avalonia.ViewModels;

/// <summary>
/// Each public property raises a ReactiveUI change notification so its binding refreshes. State
/// changes reach these properties on the UI thread, because every server, recorder, notes and
/// address event is posted through Dispatcher.UIThread first.
/// </summary>
public class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Read once from HostSettings in the constructor and then passed to crash reporting, the
    /// server manager and the QR payload, so all three name the same computer.
    /// </summary>
    private readonly string _deviceId;
    private string _computerName = "";
    private string _ipAddress = "";
    /// <summary>
    /// Stays null until SetParentWindow is called. Every method that opens a dialog returns early
    /// while it is null.
    /// </summary>
    private Window _parentWindow;
    private readonly GrpcServerManager _grpcServerManager;
    private readonly IScreenRecorder _recordingService;
    private Bitmap _qrCodeImage;
    private bool _isRecording;
    private string _recordingStatus = "Off";
    private string _connectionStatus = "No Connection";
    private bool _hasConnections;
    private bool _runAtStartup;
    /// <summary>
    /// The initial 15 is replaced by the stored value in LoadSettings.
    /// </summary>
    private decimal _highlighterTimeoutSeconds = 15;
    private string _screenshotFolderPath = "";
    private string _recordingFolderPath = "";
    /// <summary>
    /// Replaced by LoadVersion. The update check also parses this string with Version.TryParse, so
    /// its format decides whether that check can compare versions at all.
    /// </summary>
    private string _appVersion = "1.0.0";
    /// <summary>
    /// Written into the terms acceptance record together with the app version.
    /// </summary>
    private const string Channel = "mac-website";
    private bool _showAdvancedButton = false;
    /// <summary>
    /// Ticks every 30 seconds once the constructor starts it.
    /// </summary>
    private DispatcherTimer _pairingTokenTimer;
    private bool _hasPairedDevices;

    // First-launch question text, shared so a test pins the exact wording.
    public const string StartAtLoginQuestion =
        "Start Live Companion Desktop when you log in?\n\n"
        + "Your iPhone can then reach this Mac without you opening the "
        + "app first. You can change this in Settings.";
    /// <summary>
    /// The question and the detail below are joined with a blank line into a single confirmation
    /// message.
    /// </summary>
    public const string ResetIdentityQuestion = "Reset this computer's identity?";
    public const string ResetIdentityDetail =
        "Live Companion Desktop makes a new secure identity for this computer "
        + "and removes every paired phone. Each phone then scans the new QR "
        + "code to pair again. Use it if this computer's files may have been "
        + "copied, or to start over.";
    /// <summary>
    /// GetLocalIPAddress returns this string when it finds no usable address, and GenerateQrCode
    /// compares against it to decide whether to draw any code, so both must use this exact
    /// constant.
    /// </summary>
    public const string NoAddress = "No network connection";

    private readonly AddressWatcher _addressWatcher;
    /// <summary>
    /// Starts with one item per fixed top page. RefreshSidebarSections appends the note sections
    /// after these and never removes the first HostPages.Top.Count entries.
    /// </summary>
    public ObservableCollection<SidebarItem> TopPages { get; } = new(
        HostPages.Top.Select(p => new SidebarItem(p)));
    public IReadOnlyList<SidebarItem> BottomPages { get; } =
        HostPages.Bottom.Select(p => new SidebarItem(p)).ToList();
    /// <summary>
    /// Holds the real page and section selection. Every Selected* and Is*Page property reads from
    /// it, and its Changed event re-raises all of them.
    /// </summary>
    private readonly HostNavigation _navigation = new();

    /// <summary>
    /// Built on the same static notes store that GrpcServerManager exposes to the server, so this
    /// view and the server work on one set of notes.
    /// </summary>
    public NotesTabViewModel Notes { get; } =
        new(GrpcServerManager.Notes);

    public string ComputerName { get => _computerName; set => this.RaiseAndSetIfChanged(ref _computerName, value); }
    public string IpAddress { get => _ipAddress; set => this.RaiseAndSetIfChanged(ref _ipAddress, value); }
    public Bitmap QrCodeImage { get => _qrCodeImage; set => this.RaiseAndSetIfChanged(ref _qrCodeImage, value); }
    public string RecordingStatus { get => _recordingStatus; set => this.RaiseAndSetIfChanged(ref _recordingStatus, value); }
    public bool IsRecording { get => _isRecording; set => this.RaiseAndSetIfChanged(ref _isRecording, value); }
    public string ConnectionStatus { get => _connectionStatus; set => this.RaiseAndSetIfChanged(ref _connectionStatus, value); }
    public bool HasConnections { get => _hasConnections; set => this.RaiseAndSetIfChanged(ref _hasConnections, value); }
    public ObservableCollection<ConnectedDevice> ConnectedDevices { get; }
    public bool RunAtStartup { 
        get => _runAtStartup; 
        set 
        { 
            this.RaiseAndSetIfChanged(ref _runAtStartup, value);
            // The setter first stores the requested value so the toggle moves right away. It calls
            // the startup agent only when the request differs from what is installed. If
            // SetEnabled returns false, the field is reset to the agent's actual state and raised
            // again. Example: the user ticks the box, SetEnabled fails, IsEnabled is still false,
            // and the box unticks.
            if (value != MacStartupAgent.IsEnabled && !MacStartupAgent.SetEnabled(value))
            {
                bool actual = MacStartupAgent.IsEnabled;
                this.RaiseAndSetIfChanged(
                    ref _runAtStartup, actual, nameof(RunAtStartup));
            }
        }
    }
    /// <summary>
    /// Typed as decimal to suit a numeric spinner. The stored setting is an int, and the cast drops
    /// the fraction, so 15.7 is saved as 15 while the field keeps 15.7.
    /// </summary>
    public Decimal HighlighterTimeoutSeconds {
        get => _highlighterTimeoutSeconds;
        set {
            this.RaiseAndSetIfChanged(ref _highlighterTimeoutSeconds, value);
            HostSettings.HighlighterDurationSeconds = (int)value;
        }
    }
    public string ScreenshotFolderPath { get => _screenshotFolderPath; set => this.RaiseAndSetIfChanged(ref _screenshotFolderPath, value); }
    public string RecordingFolderPath { get => _recordingFolderPath; set => this.RaiseAndSetIfChanged(ref _recordingFolderPath, value); }
    public string AppVersion { get => _appVersion; set => this.RaiseAndSetIfChanged(ref _appVersion, value); }
    public bool ShowAdvancedButton { get => _showAdvancedButton; set => this.RaiseAndSetIfChanged(ref _showAdvancedButton, value); }

    /// <summary>
    /// The setter only hands the page to the navigation object. The change notifications come from
    /// its Changed handler in the constructor, not from here.
    /// </summary>
    public HostPage SelectedPage
    {
        get => _navigation.Page;
        set => _navigation.Select(value);
    }

    /// <summary>
    /// On the Notes page with a section chosen, this returns the sidebar item for that section.
    /// Otherwise it returns the plain page item that matches the navigation's top selection. It is
    /// null when nothing matches, for example while a bottom page is selected.
    /// </summary>
    public SidebarItem SelectedTopPage
    {
        get
        {
            if (_navigation.Page == HostPage.Notes && _navigation.Section != null)
                return TopPages.FirstOrDefault(i => i.SectionId == _navigation.Section);
            return TopPages.FirstOrDefault(i =>
                i.SectionId == null && i.Page == _navigation.TopSelection);
        }
        set
        {
            // An item without a SectionId is a plain page. A null item, which the list sends when
            // its selection clears, also takes this path and passes a null page to SelectFromList.
            if (value?.SectionId == null)
            {
                _navigation.SelectFromList(value?.Page);
                return;
            }
            // A section item updates both the navigation and the notes view, so the sidebar
            // highlight and the shown section stay in step.
            _navigation.SelectSection(value.SectionId);
            Notes.ShowSection(value.SectionId);
        }
    }

    /// <summary>
    /// Rebuilds the section items at the end of the sidebar from the notes tree. With 3 fixed pages
    /// and 2 sections the list ends at 5 items. If one section is deleted, the list is trimmed back
    /// to 3 and 1 item is appended. The navigation is then told the current section ids.
    /// </summary>
    private void RefreshSidebarSections()
    {
        IReadOnlyList<NotesTreeSection> sections = NotesPresenter.Tree(GrpcServerManager.Notes, null);
        // Removing from the end instead of calling Clear keeps the fixed page items as the same
        // objects, so a selected page item stays valid.
        while (TopPages.Count > HostPages.Top.Count)
            TopPages.RemoveAt(TopPages.Count - 1);
        foreach (NotesTreeSection section in sections)
            TopPages.Add(new SidebarItem(section));
        _navigation.SectionsAre(sections.Select(section => section.Id));
        // The section items are new objects, so the selected item has to be looked up again and
        // re-raised.
        this.RaisePropertyChanged(nameof(SelectedTopPage));
    }

    /// <summary>
    /// Reads from and writes to the same navigation object as the top list, so picking a bottom
    /// page changes what SelectedTopPage returns.
    /// </summary>
    public SidebarItem SelectedBottomPage
    {
        get => BottomPages.FirstOrDefault(i => i.Page == _navigation.BottomSelection);
        set => _navigation.SelectFromList(value?.Page);
    }

    /// <summary>
    /// These flags are computed from SelectedPage and are raised only through the navigation
    /// Changed handler.
    /// </summary>
    public bool IsStatusPage => SelectedPage == HostPage.Status;
    public bool IsNotesPage => SelectedPage == HostPage.Notes;
    public bool IsSettingsPage => SelectedPage == HostPage.Settings;
    public bool IsAboutPage => SelectedPage == HostPage.About;
    
    public ReactiveCommand<Unit, Unit> AdvancedSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewScreenshotsFolderCommand { get; }
    public ReactiveCommand<Unit, Unit> ViewRecordingsFolderCommand { get; }
    public ReactiveCommand<Unit, Unit> StopRecordingCommand { get; }
    public ReactiveCommand<Unit, Unit> ChangeScreenshotFolderCommand { get; }
    public ReactiveCommand<Unit, Unit> ChangeRecordingFolderCommand { get; }
    public ReactiveCommand<Unit, Unit> CheckForUpdateCommand { get; }
    public ReactiveCommand<Unit, Unit> ConnectionHelpCommand { get; }
    public ReactiveCommand<Unit, Unit> ResetIdentityCommand { get; }

    /// <summary>
    /// Must be called once the window exists. Until then, no dialog-showing method can run.
    /// </summary>
    public void SetParentWindow(Window window)
    {
        _parentWindow = window;
        // The task is discarded, so the window setup does not wait for the questions.
        Notes.SetWindow(window);
        // The two questions (terms, start at login) and then the
        // update check run one after the other once the window is up.
        _ = FirstLaunchQuestionsAsync();
    }

    /// <summary>
    /// A refused terms question quits the app and returns false, so neither of the later steps
    /// runs.
    /// </summary>
    private async Task FirstLaunchQuestionsAsync()
    {
        if (!await AskTermsOnceAsync()) return;
        await AskStartAtLoginOnceAsync();
        await CheckForUpdateAtLaunchAsync();
    }

    /// <summary>
    /// The user agrees to the MeetingControl Terms of Use once, before
    /// the first pairing is accepted.
    ///
    /// Agreement is paused, never refused, when there is no window: a headless
    /// run, or this running inside a test host. The phone can still reach the
    /// host; the question asks once a window and a real console user exist.
    /// </summary>
    private async Task<bool> AskTermsOnceAsync()
    {
        // Without a window, or in demo mode, the terms gate is opened at once so that pairing
        // prompts waiting on it are not held for ever.
        if (_parentWindow == null || Program.DemoMode)
        {
            // The test opens the screen by itself, and no screen opens before
            // the server has started, so the gate opens here rather than for
            // ever.
            _termsAgreed.TrySetResult(true);
            return true;
        }
        bool test = false;
        // The stored acceptance record is reduced to the version it names, and NeedsAgreement
        // decides from that version whether the question must be asked.
        string agreedVersion = test
            ? null
            : TermsOfUse.AgreedVersionOf(HostSettings.TermsAgreed);
        if (!TermsOfUse.NeedsAgreement(agreedVersion))
        {
            _termsAgreed.TrySetResult(true);
            return true;
        }
        // A short wait before the terms window opens over the main window.
        await Task.Delay(TimeSpan.FromMilliseconds(800));
        Console.WriteLine(
            $"[Terms] asking");
        bool agreed = await TermsWindow.ShowAsync(_parentWindow, agreedVersion);
        if (!agreed)
        {
            // Declined: stop here. A phone that paired anyway would be giving
            // permission under terms the person had refused.
            Console.WriteLine("[Terms] not agreed: quitting");
            // Returning false after Quit stops FirstLaunchQuestionsAsync before the later
            // questions.
            App.Quit();
            return false;
        }
        // A test run never writes the record, so the question keeps coming
        // back for each test.
        if (test)
        {
            Console.WriteLine($"[Terms] agreed to {TermsOfUse.CurrentVersion} " +
                $"(test, not kept)");
        }
        else
        {
            // The record holds the current UTC time, the app version and the channel. On the next
            // launch, AgreedVersionOf reads this record back.
            HostSettings.TermsAgreed = TermsOfUse.AcceptanceRecord(
                DateTime.UtcNow, AppVersion, Channel);
            Console.WriteLine(
                $"[Terms] agreed to {TermsOfUse.CurrentVersion}");
        }
        // TrySetResult is used on every path because the gate can only be completed once, and a
        // second completion attempt must not throw.
        _termsAgreed.TrySetResult(true);
        return true;
    }

    /// <summary>Opens the Terms of Use for the person to read again.</summary>
    public void OpenTerms() => TestRun.Open("https://vendor.example/terms.html");

    /// <summary>Opens the privacy page.</summary>
    public void OpenPrivacy() => TestRun.Open("https://vendor.example/about.html");

    /// <summary>
    /// Opens while the question is still being asked, so the pairing waits for it rather
    /// than being refused. Completes true when the person has agreed.
    /// </summary>
    private readonly TaskCompletionSource<bool> _termsAgreed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Rebuilt completely from the pairing store by RefreshPairedDevices.
    /// </summary>
    public ObservableCollection<PairedDeviceItem> PairedDevices { get; } =
        new ObservableCollection<PairedDeviceItem>();

    /// <summary>
    /// The order matters. Computer info is loaded before the server manager receives ComputerName,
    /// and the settings are loaded before the folder providers are used. The server is started
    /// before the first QR code, because the payload reads the certificate fingerprint and the TLS
    /// port from the manager.
    /// </summary>
    public MainWindowViewModel()
    {
        _deviceId = HostSettings.DeviceId;
        // Every report from now on names this computer.
        HostCrashReporting.SetHostId(_deviceId);
        ConnectedDevices = new ObservableCollection<ConnectedDevice>();
        RefreshSidebarSections();
        // Posted to the UI thread because the refresh changes a bound collection. The thread the
        // event fires on is not assumed.
        GrpcServerManager.Notes.Changed += () =>
            Dispatcher.UIThread.Post(RefreshSidebarSections);
        
        // None of these properties is stored in this class, so every one of them is re-raised
        // whenever the navigation changes.
        _navigation.Changed += () =>
        {
            foreach (string property in new[] {
                nameof(SelectedPage), nameof(SelectedTopPage), nameof(SelectedBottomPage),
                nameof(IsStatusPage), nameof(IsNotesPage), nameof(IsSettingsPage),
                nameof(IsAboutPage) })
                this.RaisePropertyChanged(property);
            // Test hook: a test run's copy of the window has no sidebar to click.
            Console.WriteLine($"[Sidebar] page={SelectedPage}");
        };

        AdvancedSettingsCommand = ReactiveCommand.Create(OpenAdvancedSettings);
        ViewScreenshotsFolderCommand = ReactiveCommand.Create(ViewScreenshotsFolder);
        ViewRecordingsFolderCommand = ReactiveCommand.Create(ViewRecordingsFolder);
        StopRecordingCommand = ReactiveCommand.Create(StopRecording);
        ChangeScreenshotFolderCommand = ReactiveCommand.CreateFromTask(ChangeScreenshotFolderAsync);
        ChangeRecordingFolderCommand = ReactiveCommand.CreateFromTask(ChangeRecordingFolderAsync);
        CheckForUpdateCommand = ReactiveCommand.CreateFromTask(
            () => CheckForUpdateAsync(manual: true));
        ResetIdentityCommand = ReactiveCommand.CreateFromTask(ResetIdentityAsync);
        // The help text gets each address as a separate entry, so a list written with commas or
        // spaces is split on both, and empty pieces are dropped.
        ConnectionHelpCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (_parentWindow == null) return;
            // This window only offers IP addresses, so the network-name line
            // is dropped rather than rendered empty.
            var addresses = (IpAddress ?? string.Empty)
                .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            await ConfirmWindow.InformAsync(_parentWindow,
                NetworkDiagnosis.HostHelpText(addresses));
        });

        // ComputerName must be set here because the server manager is given it further down.
        LoadComputerInfo();
        // The watcher is given a function that returns the current preferred address. Its Changed
        // event is posted to the UI thread, where OnAddressChanged compares the new address and
        // redraws the code.
        _addressWatcher = new AddressWatcher(
            () => new[] { GetLocalIPAddress() });
        _addressWatcher.Changed += _ =>
            Dispatcher.UIThread.Post(OnAddressChanged);
        _addressWatcher.Start();
        LoadSettings();
        LoadVersion();
        _recordingService = ScreenRecorder.Create();
        // The providers are lambdas, so they read the folder path on each use. A later folder
        // change therefore applies to the next recording or screenshot without any re-wiring.
        _recordingService.RecordingFolderProvider = () => RecordingFolderPath;
        MacMeetingControlService.ScreenshotFolderProvider = () => ScreenshotFolderPath;
        // Recording state is observed via StateChanged rather than a
        // callback passed at construction.
        _recordingService.RecordingStateChanged += OnRecordingStateChanged;

        // In demo mode the server advertises a fixed name instead of the machine name.
        _grpcServerManager = new GrpcServerManager(_deviceId, Program.DemoMode ? "Studio-Mac" : ComputerName);
        _grpcServerManager.OnClientConnected += OnGrpcClientConnected;
        _grpcServerManager.OnClientDisconnected += OnGrpcClientDisconnected;
        _grpcServerManager.OnPhoneActivity += (title, text) =>
            Dispatcher.UIThread.Post(() =>
                DeviceConnectedToast.Show(title, text));
        // Closed the moment the phone stops watching, for a toast still on
        // screen once the connection goes.
        _grpcServerManager.OnNoticeClosing +=
            () => Dispatcher.UIThread.Post(DeviceConnectedToast.CloseCurrent);
        _grpcServerManager.OnServerStatusChanged += OnGrpcServerStatusChanged;
        // Both checks run together. Approval asks the person; the phone
        // must still prove the code it read off this screen.
        _grpcServerManager.PairingPrompt = ShowPairingPromptAsync;
        // Each token change redraws the QR code on the UI thread, so the code on screen carries
        // the current token.
        _grpcServerManager.Pairing.Tokens.Changed +=
            () => Dispatcher.UIThread.Post(GenerateQrCode);
        _grpcServerManager.Pairing.DevicePaired += _ =>
            Dispatcher.UIThread.Post(RefreshPairedDevices);
        _grpcServerManager.Pairing.DeviceRenamed += _ =>
            Dispatcher.UIThread.Post(RefreshPairedDevices);

        _pairingTokenTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The tick only asks the token store for the current token and discards the result. Any
        // redraw comes through the Tokens.Changed handler above, not from here.
        _pairingTokenTimer.Tick += (_, _) =>
            _grpcServerManager.Pairing.Tokens.Current(DateTime.UtcNow);
        _pairingTokenTimer.Start();
        RefreshPairedDevices();

        // A failed start is only logged. The window still opens and the QR code is still drawn.
        if (_grpcServerManager.StartServer(GrpcServerManager.HostPort))
        {
            Console.WriteLine("[MainWindowViewModel] gRPC server started successfully");
        }
        else
        {
            Console.WriteLine("[MainWindowViewModel] Failed to start gRPC server");
        }

        GenerateQrCode();

        // Demo mode runs after the real setup, so it overwrites the shown values and leaves the
        // running services in place.
        if (Program.DemoMode) EnableDemoMode();

        // Test hook: tests drive the window's tabs by setting this.
        string demoTab = Environment.GetEnvironmentVariable("MC_DEMO_TAB");
        if (!string.IsNullOrWhiteSpace(demoTab))
        {
            SelectedPage = HostPages.FromName(demoTab);
            // The notes screen a test looks for has no note selected by
            // default, so the empty state would carry it and the list the
            // test goes on to pick from would be behind it.
            if (SelectedPage == HostPage.Notes) Notes.SelectNewest();
        }

        Console.WriteLine($"[Sidebar] page={SelectedPage}");
    }
    
    /// <summary>
    /// Shows made-up values on screen. The real folder paths are captured into the providers first,
    /// so screenshots and recordings still land in the real folders while the window shows the demo
    /// paths.
    /// </summary>
    public void EnableDemoMode()
    {
        ComputerName = "Studio-Mac";
        IpAddress = "192.168.1.42";

        // Store real paths before overwriting with demo values
        var realRecordingFolder = RecordingFolderPath;
        if (_recordingService != null)
            _recordingService.RecordingFolderProvider = () => realRecordingFolder;
        var realScreenshotFolder = ScreenshotFolderPath;
        MacMeetingControlService.ScreenshotFolderProvider = () => realScreenshotFolder;

        ScreenshotFolderPath = "/Users/studio/Documents/Screenshots";
        RecordingFolderPath = "/Users/studio/Documents/Recordings";

        GenerateQrCode();

        AddConnectedDevice("Alex's iPhone", "iPhone");
        ConnectionStatus = "Connected: Alex's iPhone";

        // Only the shown recording state changes. The recorder itself is not started.
        SetRecordingState(true, "Recording");
    }
    public bool HasPairedDevices
    {
        get => _hasPairedDevices;
        set => this.RaiseAndSetIfChanged(ref _hasPairedDevices, value);
    }

    /// <summary>
    /// Clears the list and rebuilds it from the pairing store. A blank name is shown as "Unnamed
    /// device", and the pairing date is shown as a short local date. Each item gets its own remove
    /// command, which captures that device's id and name for the confirmation and the revoke.
    /// </summary>
    private void RefreshPairedDevices()
    {
        PairedDevices.Clear();
        foreach (PairedDevice pair in _grpcServerManager.Pairing.Store.Devices)
        {
            string id = pair.DeviceId;
            string name = string.IsNullOrWhiteSpace(pair.DeviceName)
                ? "Unnamed device"
                : pair.DeviceName;
            PairedDevices.Add(new PairedDeviceItem
            {
                DeviceId = id,
                DeviceName = name,
                Detail = $"Paired {pair.PairedUtc.ToLocalTime():d}",
                RemoveCommand = ReactiveCommand.CreateFromTask(async () =>
                {
                    if (_parentWindow == null) return;
                    bool confirmed = await ConfirmWindow.AskAsync(
                        _parentWindow,
                        $"Remove \"{name}\"? It will no longer be able to control " +
                        "this computer until it scans the QR code again.",
                        "Remove", "Cancel",
                        confirmIsDefault: false);
                    if (confirmed) RemovePairedDevice(id);
                })
            });
        }
        // With an empty store this ends false, and the view can hide the list.
        HasPairedDevices = PairedDevices.Count > 0;
    }

    /// <summary>
    /// Returns early when the window is missing, in demo mode, when start at login is already on,
    /// or when the question has been asked before.
    /// </summary>
    private async Task AskStartAtLoginOnceAsync()
    {
        if (_parentWindow == null || Program.DemoMode) return;
        // Already on means no question to ask.
        if (RunAtStartup) return;
        bool test = false;
        // A real launch asks once. A test run asks every time, or only
        // its first pass would ever exercise the question.
        if (!test && HostSettings.AskedStartAtLogin) return;
        // The flag is saved before the question is shown, so a launch that closes without an
        // answer still counts as asked.
        if (!test) HostSettings.AskedStartAtLogin = true;

        await Task.Delay(TimeSpan.FromMilliseconds(800));
        if (await ConfirmWindow.AskAsync(
            _parentWindow, StartAtLoginQuestion,
            "Start at Login", "Not Now", confirmIsDefault: true))
        {
            // This goes through the RunAtStartup setter, which installs the startup agent and
            // rolls the value back if that fails.
            RunAtStartup = true;
        }
    }

    /// <summary>
    /// Needs a window for the confirmation. A cancelled dialog leaves everything as it was.
    /// </summary>
    private async Task ResetIdentityAsync()
    {
        if (_parentWindow == null) return;
        if (!await ConfirmWindow.AskAsync(_parentWindow,
            ResetIdentityQuestion + "\n\n" + ResetIdentityDetail,
            "Reset", "Cancel",
            confirmIsDefault: false))
            return;
        ResetIdentityNow();
    }

    /// <summary>The reset once confirmed, for a test run to call directly.</summary>
    private void ResetIdentityNow()
    {
        // The identity is reset first, so the QR code redrawn at the end carries the new
        // fingerprint and token. The connected list is cleared locally, and the paired list is
        // re-read from the store.
        _grpcServerManager.ResetIdentity(GrpcServerManager.HostPort);
        ConnectedDevices.Clear();
        HasConnections = false;
        ConnectionStatus = "No Connection";
        RefreshPairedDevices();
        GenerateQrCode();
    }

    /// <summary>
    /// The device is revoked in the store, and the shown list is rebuilt from that store so both
    /// stay the same.
    /// </summary>
    private void RemovePairedDevice(string deviceId)
    {
        _grpcServerManager.Pairing.Revoke(deviceId);
        RefreshPairedDevices();
    }

    private async Task<bool> ShowPairingPromptAsync(
        DeviceProfile device, CancellationToken cancel)
    {
        // Nothing opens until the person has agreed to the terms. A pairing
        // that arrived first waits rather than being refused.
        try { await _termsAgreed.Task.WaitAsync(cancel); }
        catch (OperationCanceledException) { return false; }
        // The prompt window has to be created on the UI thread, so its answer is carried back
        // through this completion source. Continuations run asynchronously, so the awaiting server
        // code does not resume inside the window's own callback.
        var decision = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() =>
        {
            PairingPromptWindow prompt = new PairingPromptWindow(
                device.DeviceName, device.DeviceType,
                _grpcServerManager.Pairing.ApprovalTimeout);
            // The window's result completes the decision. TrySetResult ignores a second
            // completion.
            prompt.Result.ContinueWith(t => decision.TrySetResult(t.Result));
            // When the server cancels the request, for example after the approval timeout, the
            // open prompt is closed on the UI thread.
            cancel.Register(() => Dispatcher.UIThread.Post(prompt.Close));
            prompt.Show();
            prompt.Activate();
        });
        return await decision.Task;
    }

    /// <summary>
    /// Called by the server manager, so everything that touches bound state is posted to the UI
    /// thread.
    /// </summary>
    private void OnGrpcClientConnected(string clientName, string deviceType)
    {
        Console.WriteLine($"[MainWindowViewModel] Client connected: {clientName} (type: {deviceType})");
        Dispatcher.UIThread.Post(() =>
        {
            // A request that re-asks for the screen wakes the host rather
            // than appearing twice, so a repeat of the same device says
            // nothing. Nor does one that arrives while the recording is
            // running: that is the recorded session's own poll, not a new
            // device to ask about.
            if (AddConnectedDevice(clientName, deviceType) && !IsRecording)
                DeviceConnectedToast.Show("Phone connected", clientName);
            ConnectionStatus = $"Connected: {clientName}";
        });
    }

    /// <summary>
    /// The status counts the devices that remain. Two left gives "2 device(s) connected", and none
    /// left gives "No Connection".
    /// </summary>
    private void OnGrpcClientDisconnected(string clientName)
    {
        Console.WriteLine($"[MainWindowViewModel] Client disconnected: {clientName}");
        Dispatcher.UIThread.Post(() =>
        {
            RemoveConnectedDevice(clientName);
            ConnectionStatus = ConnectedDevices.Count > 0 
                ? $"{ConnectedDevices.Count} device(s) connected" 
                : "No Connection";
        });
    }

    /// <summary>
    /// The server's text replaces the connection status as it is.
    /// </summary>
    private void OnGrpcServerStatusChanged(string status)
    {
        Console.WriteLine($"[MainWindowViewModel] Server status: {status}");
        Dispatcher.UIThread.Post(() =>
        {
            ConnectionStatus = status;
        });
    }

    /// <summary>
    /// The recorder's own event is the only place where the recording state is set from real
    /// recording, so starts and stops from either side reach the status line.
    /// </summary>
    private void OnRecordingStateChanged(bool isRecording)
    {
        Console.WriteLine($"[MainWindowViewModel] Recording state changed: {isRecording}");
        Dispatcher.UIThread.Post(() =>
        {
            SetRecordingState(isRecording, isRecording ? "Recording" : "Off");
        });
    }

    private void LoadComputerInfo()
    {
        // The machine name comes from the environment. The address comes from the same selection
        // the address watcher uses.
        ComputerName = Environment.MachineName;
        IpAddress = GetLocalIPAddress();
    }

    /// <summary>
    /// Returns the first preferred address. An empty list or any exception gives NoAddress.
    /// </summary>
    private string GetLocalIPAddress()
    {
        // What the phone can reach, not just a link exists on. A VPN
        // tunnel and a virtual address both count for the second, and
        // neither of them is the address the phone needs.
        try
        {
            string preferred = NetworkDiagnosis.PreferredMacAddresses(
                    GrpcServerManager.LocalAddressesByInterface())
                .FirstOrDefault();
            if (preferred != null) return preferred;
        }
        catch { }
        return NoAddress;
    }

    /// <summary>
    /// Folder paths are chosen in layers: Documents defaults, then sandbox folders when a sandbox
    /// container id is set, then the saved folders, but only outside the sandbox. If MyDocuments is
    /// empty and UserProfile is "/Users/x", the defaults become "/Users/x/Documents/Screenshots"
    /// and "/Users/x/Documents/Recordings".
    /// </summary>
    private void LoadSettings()
    {
        // Get the actual Documents folder path
        var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        // For Mac app bundles, Environment.SpecialFolder may return empty
        // Try using the user profile path instead
        if (string.IsNullOrEmpty(documentsPath))
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(userProfile))
            {
                // With no profile path and no HOME variable, "/tmp" becomes the base.
                userProfile = Environment.GetEnvironmentVariable("HOME") ?? "/tmp";
            }
            documentsPath = Path.Combine(userProfile, "Documents");
        }

        ScreenshotFolderPath = Path.Combine(documentsPath, "Screenshots");
        RecordingFolderPath = Path.Combine(documentsPath, "Recordings");

        // Under the Mac App Store sandbox, screenshots and recordings go to
        // the app's own Pictures and Movies folders.
        if (!string.IsNullOrEmpty(
            Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID")))
        {
            ScreenshotFolderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "Live Companion");
            RecordingFolderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                "Live Companion");
        }
        
        // Load from settings file if exists (but not in sandboxed environments)
        if (string.IsNullOrEmpty(
            Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID")))
        {
            string savedScreenshotFolder =
                HostSettings.ScreenshotFolder;
            string savedRecordingFolder =
                HostSettings.RecordingFolder;
            
            if (!string.IsNullOrEmpty(savedScreenshotFolder))
                ScreenshotFolderPath = savedScreenshotFolder;
            if (!string.IsNullOrEmpty(savedRecordingFolder))
                RecordingFolderPath = savedRecordingFolder;
        }

        string notesOverride = Environment.GetEnvironmentVariable("MC_NOTES_DIR");
        // The field is set directly and then raised, so loading does not run the setter and write
        // the same value back to HostSettings.
        _highlighterTimeoutSeconds = HostSettings.HighlighterDurationSeconds;
        this.RaisePropertyChanged(nameof(HighlighterTimeoutSeconds));
        // The legacy agent is migrated before IsEnabled is read, so the toggle reflects the agent
        // after migration.
        MacStartupAgent.MigrateLegacyAgent();
        // The field is set directly so that loading never calls SetEnabled.
        _runAtStartup = MacStartupAgent.IsEnabled;
        this.RaisePropertyChanged(nameof(RunAtStartup));
        
        Console.WriteLine($"[LoadSettings] Documents path: {documentsPath}");
        Console.WriteLine($"[LoadSettings] Screenshot folder: {ScreenshotFolderPath}");
        Console.WriteLine($"[LoadSettings] Recording folder: {RecordingFolderPath}");
        // Folder creation errors are only logged. Loading goes on with the chosen paths even if
        // the folders do not exist.
        try
        {
            if (!Directory.Exists(documentsPath))
            {
                Directory.CreateDirectory(documentsPath);
                Console.WriteLine($"[LoadSettings] Created Documents folder: {documentsPath}");
            }

            if (!Directory.Exists(ScreenshotFolderPath))
            {
                Directory.CreateDirectory(ScreenshotFolderPath);
                Console.WriteLine($"[LoadSettings] Created screenshot folder: {ScreenshotFolderPath}");
            }
            else
            {
                Console.WriteLine($"[LoadSettings] Screenshot folder already exists");
            }

            if (!Directory.Exists(RecordingFolderPath))
            {
                Directory.CreateDirectory(RecordingFolderPath);
                Console.WriteLine($"[LoadSettings] Created recording folder: {RecordingFolderPath}");
            }
            else
            {
                Console.WriteLine($"[LoadSettings] Recording folder already exists");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LoadSettings] Error creating folders: {ex.Message}");
            Console.WriteLine($"[LoadSettings] Stack trace: {ex.StackTrace}");
        }
    }
    
    private void LoadVersion()
    {
        // The version is the app's own, shown on About and offered
        // up when reporting a problem.
        string fromBundle = NSBundle.MainBundle
            .ObjectForInfoDictionary("CFBundleVersion")?.ToString();
        if (!string.IsNullOrEmpty(fromBundle)) { AppVersion = fromBundle; return; }
        AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "1.0.0";
    }

    /// <summary>
    /// Builds a JSON array with one object that holds the device id, address, ports, protocol
    /// version, TLS details and the current pairing token. The array is encoded at error correction
    /// level L and drawn at 20 pixels per module with quiet zones. On any exception the error is
    /// logged and the previous image stays.
    /// </summary>
    private void GenerateQrCode()
    {
        try
        {
            // Without a routable address there is nothing a QR code could say that
            // would let a phone connect, so say nothing. Otherwise the screen shows
            // a code built from the word "No". Two of those could not be told apart
            // from each other, and the person would have scanned one first.
            if (IpAddress == NoAddress)
            {
                // Clearing the image leaves the view with no code to show until an address
                // returns.
                QrCodeImage = null;
                // The device id line is printed even when no code is drawn.
                Console.WriteLine("MC_HOST_DEVICE_ID " + _deviceId);
                return;
            }
            string securityFingerprint = null;
            int     tlsPort            = 0;
            string pairingToken        = string.Empty;

            // The current pairing token travels with the code, so a phone
            // scanning the computer's own screen is already speaking its
            // language.
            securityFingerprint = _grpcServerManager.CertificateFingerprint;
            tlsPort             = _grpcServerManager.TlsPort;
            pairingToken        = _grpcServerManager.Pairing.Tokens.Current(DateTime.UtcNow);

            var qrData = JsonSerializer.Serialize(new[]
            {
                new
                {
                    DeviceId               = _deviceId,
                    IpAddress              = IpAddress,
                    Port                   = GrpcServerManager.HostPort,
                    MajorVersion           = 1,
                    MinorVersion           = 1,
                    UseTls                 = securityFingerprint != null,
                    TlsPort                = tlsPort,
                    CertificateFingerprint = securityFingerprint ?? string.Empty,
                    PairingToken           = pairingToken,
                }
            });

            Console.WriteLine("MC_HOST_DEVICE_ID " + _deviceId);
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            using var qrCodeData  = qrGenerator.CreateQrCode(qrData, QRCoder.QRCodeGenerator.ECCLevel.L);
            using var qrCode      = new QRCoder.PngByteQRCode(qrCodeData);
            byte[] qrBytes  = qrCode.GetGraphic(20, drawQuietZones: true);

            using var stream = new MemoryStream(qrBytes);
            // Setting the property replaces the image the view shows.
            QrCodeImage = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error generating QR code: {ex.Message}");
        }
    }

    /// <summary>
    /// Re-reads the addresses when the list of the computer's networks changes
    /// (a different Wi-Fi network, a VPN that came up, Wi-Fi switched on), and
    /// draws the QR code again with the new address.
    /// Left out, the QR code keeps the address the computer had when it was last
    /// drawn.
    /// </summary>
    private void OnAddressChanged()
    {
        // The current address is compared first, so a network change that keeps the same preferred
        // address neither logs nor redraws.
        var newAddress = GetLocalIPAddress();
        if (newAddress == IpAddress) return;
        // A test reads exactly this to react, so it is written out rather than
        // left to whatever the window is doing on screen at the time.
        Console.WriteLine($"[MainWindowViewModel] IP address changed: the address and QR code are updated");
        IpAddress = newAddress;
        GenerateQrCode();
    }

    private void OpenAdvancedSettings()
    {
        Console.WriteLine("Opening advanced settings...");
    }

    private void ViewScreenshotsFolder()
    {
        OpenFolder(ScreenshotFolderPath);
    }

    private void ViewRecordingsFolder()
    {
        OpenFolder(RecordingFolderPath);
    }

    /// <summary>
    /// A missing folder is created before it is opened. The opener then depends on the platform,
    /// and any failure is only logged.
    /// </summary>
    private void OpenFolder(string path)
    {
        try
        {
            // Create folder if it doesn't exist before trying to open it
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                Console.WriteLine($"[OpenFolder] Created folder: {path}");
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                TestRun.Open(path);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start("explorer.exe", new[] { path });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", new[] { path });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error opening folder: {ex.Message}");
        }
    }
    
    private void StopRecording()
    {
        Console.WriteLine("Stop recording requested from UI.");
        // The shown state is not changed here. It follows once the recorder raises
        // RecordingStateChanged.
        _recordingService.StopRecording();
    }
    
    /// <summary>
    /// A test path from TestRun is shown and created but not saved to HostSettings. A folder picked
    /// in the dialog is both shown and saved.
    /// </summary>
    private async Task ChangeScreenshotFolderAsync()
    {
        Console.WriteLine($"Change screenshot folder... Current: {ScreenshotFolderPath}");
        
        if (_parentWindow == null)
        {
            Console.WriteLine("Error: Parent window not set");
            return;
        }
        
        try
        {
            // A test picks by path rather than through the dialog
            string testPicked = TestRun.PickedFolder;
            if (testPicked != null)
            {
                ScreenshotFolderPath = testPicked;
                Directory.CreateDirectory(testPicked);
                Console.WriteLine("[ScreenshotFolder] (test) " + testPicked);
                return;
            }

            var storageProvider = _parentWindow.StorageProvider;
            
            // Create folder if it doesn't exist before opening picker
            if (!string.IsNullOrEmpty(ScreenshotFolderPath) && !Directory.Exists(ScreenshotFolderPath))
            {
                Directory.CreateDirectory(ScreenshotFolderPath);
                Console.WriteLine($"[ChangeScreenshotFolder] Created folder: {ScreenshotFolderPath}");
            }
            
            // Set suggested start location if folder exists
            IStorageFolder suggestedLocation = null;
            if (!string.IsNullOrEmpty(ScreenshotFolderPath) && Directory.Exists(ScreenshotFolderPath))
            {
                var uri = new Uri($"file://{ScreenshotFolderPath}");
                suggestedLocation = await storageProvider.TryGetFolderFromPathAsync(uri);
                Console.WriteLine($"Start location resolved: {suggestedLocation?.Path.ToString()}");
            }
            
            var folderPickerOptions = new FolderPickerOpenOptions
            {
                Title = "Select Screenshot Folder",
                AllowMultiple = false,
                SuggestedStartLocation = suggestedLocation
            };

            var folders = await storageProvider.OpenFolderPickerAsync(folderPickerOptions);

            // A cancelled picker returns no folders, so nothing changes.
            if (folders.Count > 0)
            {
                var selectedPath = folders[0].Path.LocalPath;
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    ScreenshotFolderPath = selectedPath;
                    // Persist
                    HostSettings.ScreenshotFolder =
                        selectedPath;
                    Console.WriteLine($"Screenshot folder changed to: {selectedPath}");
                    
                    // Create folder if it doesn't exist
                    if (!Directory.Exists(selectedPath))
                    {
                        Directory.CreateDirectory(selectedPath);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error selecting screenshot folder: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Follows the same steps as the screenshot version, with the recording folder and its own
    /// setting.
    /// </summary>
    private async Task ChangeRecordingFolderAsync()
    {
        Console.WriteLine($"Change recording folder... Current: {RecordingFolderPath}");
        
        if (_parentWindow == null)
        {
            Console.WriteLine("Error: Parent window not set");
            return;
        }

        try
        {
            // A test picks by path rather than through the dialog
            string testPicked = TestRun.PickedFolder;
            if (testPicked != null)
            {
                RecordingFolderPath = testPicked;
                Directory.CreateDirectory(testPicked);
                Console.WriteLine("[RecordingFolder] (test) " + testPicked);
                return;
            }

            var storageProvider = _parentWindow.StorageProvider;
            
            // Create folder if it doesn't exist before opening picker
            if (!string.IsNullOrEmpty(RecordingFolderPath) && !Directory.Exists(RecordingFolderPath))
            {
                Directory.CreateDirectory(RecordingFolderPath);
                Console.WriteLine($"[ChangeRecordingFolder] Created folder: {RecordingFolderPath}");
            }
            
            // Set suggested start location if folder exists
            IStorageFolder suggestedLocation = null;
            if (!string.IsNullOrEmpty(RecordingFolderPath) && Directory.Exists(RecordingFolderPath))
            {
                var uri = new Uri($"file://{RecordingFolderPath}");
                suggestedLocation = await storageProvider.TryGetFolderFromPathAsync(uri);
                Console.WriteLine($"Start location resolved: {suggestedLocation?.Path.ToString()}");
            }
            
            var folderPickerOptions = new FolderPickerOpenOptions
            {
                Title = "Select Recording Folder",
                AllowMultiple = false,
                SuggestedStartLocation = suggestedLocation
            };

            var folders = await storageProvider.OpenFolderPickerAsync(folderPickerOptions);

            if (folders.Count > 0)
            {
                var selectedPath = folders[0].Path.LocalPath;
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    // The recorder's provider reads this property on its next use, so new
                    // recordings go to the picked folder.
                    RecordingFolderPath = selectedPath;
                    // Persist
                    HostSettings.RecordingFolder =
                        selectedPath;
                    Console.WriteLine($"Recording folder changed to: {selectedPath}");
                    
                    // Create folder if it doesn't exist
                    if (!Directory.Exists(selectedPath))
                    {
                        Directory.CreateDirectory(selectedPath);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error selecting recording folder: {ex.Message}");
        }
    }
    
    public bool CanCheckForUpdates => true;

    /// <summary>
    /// Looks for a new version on the macOS website feed. A launch check
    /// stays quiet when there is nothing new; the menu item always says
    /// something. Never installs on its own: the person is taken to the
    /// download.
    /// </summary>
    private async Task CheckForUpdateAsync(bool manual)
    {
        // Returns quietly when there is no window to show an answer in.
        if (!CanCheckForUpdates || _parentWindow == null)
            return;
        // Feed text supplied by TestRun is parsed in place of a network fetch.
        string testFeed = TestRun.UpdateFeed;
        MacUpdate update;
        if (testFeed != null)
        {
            update = MacUpdateFeed.Parse(testFeed);
        }
        else
        {
            // A new client is used for each check. The 15-second timeout bounds how long the check
            // can take.
            using var http = new System.Net.Http.HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
            update = await MacUpdateFeed.FetchAsync(http);
        }
        Version current;
        // A version string that fails to parse leaves current null. The check then reports that it
        // couldn't check, but only when it was started from the menu.
        Version.TryParse(AppVersion, out current);
        if (update == null || current == null)
        {
            if (manual)
                await ConfirmWindow.InformAsync(_parentWindow,
                    "Couldn't check for updates. Please try again later.");
            return;
        }
        // An up-to-date version is reported only for a manual check. The launch check stays
        // silent.
        if (!MacUpdateFeed.IsNewer(update, current))
        {
            if (manual)
                await ConfirmWindow.InformAsync(_parentWindow,
                    $"You have the latest version ({AppVersion}).");
            return;
        }
        // The test hook watches for this line for a test that checks for one.
        Console.WriteLine(
            $"[Update] {update.Version} is available (this is {AppVersion})");
        bool download = await ConfirmWindow.AskAsync(
            _parentWindow,
            $"Version {update.Version} of Live Companion Desktop is available " +
            $"(you have {AppVersion}).\n\nDownload it now?",
            "Download", "Later", confirmIsDefault: true);
        // Only opens the download link. Nothing is installed.
        if (download)
            TestRun.Open(update.Download.ToString());
    }

    /// <summary>
    /// The check that runs on every launch, after the question about
    /// starting at login has gone. Delayed so the window is up first,
    /// and never in a demo, which has nothing to update.
    /// </summary>
    private async Task CheckForUpdateAtLaunchAsync()
    {
        // The 10-second wait runs after the start-at-login question, so the update dialog comes
        // last.
        if (Program.DemoMode) return;
        await Task.Delay(TimeSpan.FromSeconds(10));
        await CheckForUpdateAsync(manual: false);
    }
    
    /// <summary>
    /// Devices are matched by name. A repeat only refreshes LastAccess, in local HH:mm:ss, and
    /// returns false, which the connect handler uses to skip the toast. A new name is added and
    /// returns true.
    /// </summary>
    public bool AddConnectedDevice(string deviceName, string deviceType = "iOS")
    {
        var existingDevice = ConnectedDevices.FirstOrDefault(d => d.DeviceName == deviceName);
        if (existingDevice != null) {
            existingDevice.LastAccess = DateTime.Now.ToString("HH:mm:ss");
            return false;
        }

        ConnectedDevices.Add(new ConnectedDevice { 
            DeviceName = deviceName, 
            DeviceType = deviceType,
            LastAccess = DateTime.Now.ToString("HH:mm:ss"),
            ConnectedAt = DateTime.Now
        });
        
        HasConnections = ConnectedDevices.Count > 0;
        return true; // new
    }
    
    /// <summary>
    /// An unknown name is ignored. HasConnections is recomputed either way.
    /// </summary>
    public void RemoveConnectedDevice(string deviceName)
    {
        var device = ConnectedDevices.FirstOrDefault(d => d.DeviceName == deviceName);
        if (device != null)
        {
            ConnectedDevices.Remove(device);
        }
        
        HasConnections = ConnectedDevices.Count > 0;
    }
    
    /// <summary>
    /// Sets both the flag and the shown text, so the recording indicator and its label stay in
    /// step.
    /// </summary>
    public void SetRecordingState(bool isRecording, string status)
    {
        IsRecording = isRecording;
        RecordingStatus = status;
    }
}
