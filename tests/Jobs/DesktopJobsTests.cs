/*
 * One test a desktop job, through the program's own App, main window, pages and
 * view models as the program joins them (DesktopHost), on the headless UI thread. Dialogs are
 * answered by their buttons; the test-run hooks stand in for the pickers and the update feed.
 */
using System.Reactive.Linq;
using System.Text.Json;
using System.Windows.Input;
using AppKit;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Google.Protobuf.WellKnownTypes;
using MeetingControl.Legal;
using MeetingControl.Navigation;
using MeetingControl.Notes;
using MeetingControlProto;
using MeetingControlServer.Avalonia.Platforms.macOS;
using MeetingControlServer.Avalonia.Services;
using MeetingControlServer.Avalonia.ViewModels;
using MeetingControlServer.Avalonia.Views;
using MeetingControlServer.Avalonia.Views.Pages;
using QRCoder;
using Xunit;
using static MeetingControl.Tests.Jobs.DesktopHost;

namespace MeetingControl.Tests.Jobs;

/// <summary>
/// Drives the shared desktop program from DesktopHost, one job per test. All tests run on the
/// headless UI thread against the same window, view model and server, so each test puts back the
/// settings, notes, groups and tokens it changes.
/// </summary>
public sealed class DesktopJobsTests
{
    /// <summary>
    /// Counts RollToken calls so that each call asks for the token a further day ahead: the first
    /// call asks for one day on, the third for three days on, so each roll gets a token different
    /// from the last.
    /// </summary>
    private static int _tokenRolls;
    /// <summary>When a launch-time update check started by a test has run (it is quiet, but reads the feed).</summary>
    private static DateTime _launchCheckDone;
    /// <summary>
    /// The notes library the server keeps; notes and groups made here reach the view model through
    /// it.
    /// </summary>
    private static NotesLibrary Library => GrpcServerManager.Notes;

    /// <summary>
    /// The first page is Settings because DesktopHost sets MC_DEMO_TAB before launch; the sidebar
    /// has a top list and a bottom list, found by their automation names.
    /// </summary>
    [AvaloniaFact]
    public async Task SidebarSwitchesThePages_AndMcDemoTabOpensOne()
    {
        var h = await Shared;
        Assert.Equal(HostPage.Settings, h.FirstPage);
        var lists = h.Window.GetLogicalDescendants().OfType<ListBox>().ToList();
        var top = lists.Single(l => AutomationProperties.GetName(l) == "Pages");
        var bottom = lists.Single(l => AutomationProperties.GetName(l) == "More");
        var notesPage = h.Window.GetLogicalDescendants().OfType<NotesPage>().Single();

        top.SelectedItem = h.Vm.TopPages.Single(p => p.Page == HostPage.Status);
        Assert.True(h.Vm.IsStatusPage);
        bottom.SelectedItem = h.Vm.BottomPages.Single(p => p.Page == HostPage.About);
        Assert.True(h.Vm.IsAboutPage);
        // Choosing a bottom page clears the top list's selection, so only one page is selected at
        // a time.
        Assert.Null(top.SelectedItem);
        Assert.Contains("[Sidebar] page=About", Printed.ToString());

        // A note group in the sidebar opens the Notes page on that group.
        var group = Library.CreateSection("Sidebar group");
        // A new group reaches the sidebar asynchronously, so the test waits for it.
        await Until(() => h.Vm.TopPages.Any(p => p.SectionId == group.Id));
        top.SelectedItem = h.Vm.TopPages.Single(p => p.SectionId == group.Id);
        Assert.True(h.Vm.IsNotesPage && notesPage.IsVisible);
        Assert.Equal(group.Id, h.Vm.Notes.SelectedSection?.Id);
        // Deleting the group here keeps the sidebar the same for later tests.
        Library.DeleteSection(group.Id);
        await Until(() => h.Vm.TopPages.All(p => p.SectionId != group.Id));
    }

    /// <summary>
    /// Closing only hides the window, the tray brings it back, and the captions item follows the
    /// caption bar. Quit is counted by QuitLifetime rather than ending the process, and About comes
    /// from the app's native menu.
    /// </summary>
    [AvaloniaFact]
    public async Task TrayItemsShowTheWindow_ToggleCaptions_AndQuit_AboutShowsTheVersion()
    {
        var h = await Shared;
        h.Window.Close();   // closing only hides: the app stays in the tray
        Assert.False(h.Window.IsVisible);
        Click(TrayItem(h, "Show " + h.App.Name));
        Assert.True(h.Window.IsVisible);

        var captions = TrayItem(h, "Hide Live Captions");
        var bar = GrpcServerManager.CaptionBar!;
        // An empty caption request from a phone makes the bar active, which makes the tray's
        // captions item visible.
        bar.Update("tray-phone", new CaptionsDisplayRequest());
        await Until(() => captions.IsVisible);
        Click(captions);
        // The item's header flips between Hide and Show with the user-hide state.
        await Until(() => bar.HiddenByUser && captions.Header == "Show Live Captions");
        Click(captions);
        await Until(() => !bar.HiddenByUser && captions.Header == "Hide Live Captions");
        // The phone's disconnect frees the bar, and the item disappears.
        bar.DeviceDisconnected("tray-phone");
        await Until(() => !captions.IsVisible);

        int quits = h.Lifetime.Quits;
        Click(TrayItem(h, "Quit"));
        // The quit is counted by QuitLifetime rather than ending the test process.
        Assert.Equal(quits + 1, h.Lifetime.Quits);

        // Window count taken before the click, so NextWindow only matches a window the click
        // opens.
        int before = Opened.Count;
        Click(NativeMenu.GetMenu(h.App)!.Items.OfType<NativeMenuItem>().Single(i => i.Header!.StartsWith("About")));
        var about = await NextWindow<Window>(before);
        Assert.Matches(@"Version \d+\.\d+", TextOf(about));
        about.Close();
    }

    [AvaloniaFact]
    public async Task DemoModeShowsFixedValues_WhileTheServicesStayReal()
    {
        // Program.DemoMode has a private setter read once by the constructor, so this drives
        // EnableDemoMode, which the constructor calls in demo mode, and restores the window after.
        var h = await Shared;
        var vm = h.Vm;
        // The real values are saved so the finally block can restore them for the tests that
        // follow.
        var (name, address, shots, recordings) = (vm.ComputerName, vm.IpAddress, vm.ScreenshotFolderPath, vm.RecordingFolderPath);
        var (shotsProvider, recordingsProvider) = (MacMeetingControlService.ScreenshotFolderProvider, h.Recorder.RecordingFolderProvider);
        vm.EnableDemoMode();
        try
        {
            Assert.Equal(("Studio-Mac", "192.168.1.42", "Recording", "Connected: Alex's iPhone"),
                (vm.ComputerName, vm.IpAddress, vm.RecordingStatus, vm.ConnectionStatus));
            Assert.Contains(vm.ConnectedDevices, d => d.DeviceName == "Alex's iPhone");
            Assert.Equal("/Users/studio/Documents/Recordings", vm.RecordingFolderPath);
            // Demo mode changes only what is shown: the folder providers still return the real
            // folders.
            Assert.Equal((shots, recordings), (MacMeetingControlService.ScreenshotFolderProvider!(), h.Recorder.RecordingFolderProvider!()));
            Assert.True(h.Server.IsRunning);
            Assert.False(h.Recorder.IsRecording);
        }
        finally
        {
            (vm.ComputerName, vm.IpAddress, vm.ScreenshotFolderPath, vm.RecordingFolderPath) = (name, address, shots, recordings);
            (MacMeetingControlService.ScreenshotFolderProvider, h.Recorder.RecordingFolderProvider) = (shotsProvider, recordingsProvider);
            // Demo mode added a device, a recording state and a connection status; these are
            // undone one by one.
            vm.RemoveConnectedDevice("Alex's iPhone");
            vm.SetRecordingState(false, "Off");
            vm.ConnectionStatus = "No Connection";
            // Rolls the token so the QR code is redrawn with the restored address.
            RollToken(h);
        }
    }

    /// <summary>
    /// The first launch asks its questions in order. A pairing that came in before the terms was
    /// held and then refused. The answers are stored, reopening the window asks nothing again, and
    /// declining the terms quits without keeping an agreement.
    /// </summary>
    [AvaloniaFact]
    public async Task FirstLaunchAsksTheTermsThenStartAtLoginOnce_ThenChecksForUpdates()
    {
        var h = await Shared;
        // The windows DesktopHost answered at launch, in the order they opened: terms, the early
        // pairing prompt, the start-at-login question, then the update offer.
        Assert.Collection(h.Asked,
            a => Assert.StartsWith("TermsWindow: Before you start", a),
            a => Assert.Contains("PairingPromptWindow: ", a),
            a => Assert.Contains(MainWindowViewModel.StartAtLoginQuestion, a),
            a => Assert.Contains($"Version 99.0 of {h.App.Name} is available", a));
        Assert.True(h.PairingHeldByTerms);
        Assert.Equal(PairStatus.PairingRefused, h.EarlyPairing);
        Assert.Equal(TermsOfUse.CurrentVersion, TermsOfUse.AgreedVersionOf(HostSettings.TermsAgreed));
        Assert.True(HostSettings.AskedStartAtLogin);
        // DesktopHost answered the start-at-login question with its cancel button, so the setting
        // stays off.
        Assert.False(h.Vm.RunAtStartup);

        // The next time the window comes up, neither question is asked again.
        int before = Opened.Count;
        // Reopening the window makes the launch-time checks run again.
        h.Vm.SetParentWindow(h.Window);
        _launchCheckDone = DateTime.UtcNow.AddSeconds(11);
        // Gives the launch checks 2.5 seconds to open anything; no window may open.
        await Task.Delay(2500);
        Assert.Equal(before, Opened.Count);

        // Terms declined at a launch: the program quits and keeps no agreement.
        string? agreed = HostSettings.TermsAgreed;
        // Clearing the stored agreement makes the terms show again at the next launch.
        HostSettings.TermsAgreed = null;
        int quits = h.Lifetime.Quits;
        h.Vm.SetParentWindow(h.Window);
        Press(await NextWindow<TermsWindow>(before), "Quit");
        await Until(() => h.Lifetime.Quits == quits + 1);
        Assert.Null(HostSettings.TermsAgreed);
        // Puts the agreement back so later launches in this run are not asked again.
        HostSettings.TermsAgreed = agreed;
    }

    /// <summary>
    /// The QR code shown is the exact code of this host's JSON, redrawn on each new token, and
    /// there is no code while the address is NoAddress.
    /// </summary>
    [AvaloniaFact]
    public async Task TheQrCodeCarriesTheHostsJson_RedrawnOnANewToken_NoneWithoutAnAddress()
    {
        var h = await Shared;
        RollToken(h);
        await AssertQrCarries(h, h.Server.CertificateFingerprint!);

        string address = h.Vm.IpAddress;
        // Each address change needs a new token before the QR code is redrawn.
        h.Vm.IpAddress = MainWindowViewModel.NoAddress;
        RollToken(h);
        await Until(() => h.Vm.QrCodeImage is null);
        h.Vm.IpAddress = address;
        RollToken(h);
        await AssertQrCarries(h, h.Server.CertificateFingerprint!);
    }

    /// <summary>
    /// The connection help dialog's question contains the current address; OK closes it.
    /// </summary>
    [AvaloniaFact]
    public async Task ConnectionHelpNamesTheAddresses()
    {
        var h = await Shared;
        Assert.Contains(h.Vm.IpAddress, await Answer(h.Vm.ConnectionHelpCommand, "OK"));
    }

    [AvaloniaFact]
    public async Task ViewFolderMakesTheFolder()
    {
        // On Linux OpenFolder takes its xdg-open branch, so TestRun.Open prints nothing here.
        var h = await Shared;
        var (shots, recordings) = (h.Vm.ScreenshotFolderPath, h.Vm.RecordingFolderPath);
        // Paths under the temporary HOME that do not exist yet, so the commands must create them.
        h.Vm.ScreenshotFolderPath = Path.Combine(Root, "view", "shots");
        h.Vm.RecordingFolderPath = Path.Combine(Root, "view", "recordings");
        await h.Vm.ViewScreenshotsFolderCommand.Execute();
        await h.Vm.ViewRecordingsFolderCommand.Execute();
        Assert.True(Directory.Exists(h.Vm.ScreenshotFolderPath) && Directory.Exists(h.Vm.RecordingFolderPath));
        (h.Vm.ScreenshotFolderPath, h.Vm.RecordingFolderPath) = (shots, recordings);
    }

    /// <summary>
    /// A phone being seen fills the connections list, sets the status and opens a toast naming it;
    /// its disconnect empties both.
    /// </summary>
    [AvaloniaFact]
    public async Task TheConnectionsListStatusAndToastFollowThePhones()
    {
        var h = await Shared;
        var phone = new DeviceProfile { DeviceId = "list-phone", DeviceName = "List Phone", DeviceType = "iPhone" };
        // Window count taken before the notice, so the toast found is one opened after it.
        int before = Opened.Count;
        h.Server.NotifyClientSeen(phone);
        await Until(() => h.Vm.HasConnections && h.Vm.ConnectionStatus == "Connected: List Phone");
        Assert.Contains("List Phone", TextOf(await NextWindow<DeviceConnectedToast>(before)));
        h.Server.NotifyClientDisconnected(phone);
        await Until(() => !h.Vm.HasConnections && h.Vm.ConnectionStatus == "No Connection");
    }

    [AvaloniaFact]
    public async Task RecordingStatusFollowsTheRecorder_AndStopRecordingStopsIt()
    {
        var h = await Shared;
        // Started on the UI thread; the video's frames show the display, none is blank.
        Assert.True(h.Recorder.StartRecording(true, false, false, "status"));
        await Until(() => h.Vm.IsRecording && h.Vm.RecordingStatus == "Recording");
        // The recording file's name starts with the prefix passed as StartRecording's last
        // argument.
        string file = Directory.GetFiles(h.Vm.RecordingFolderPath, "status-*.mp4").Single();
        // The file's size just after start is taken as its header; growth past it shows frames
        // being written.
        long header = new FileInfo(file).Length;
        await Until(() => new FileInfo(file).Length > header);
        await h.Vm.StopRecordingCommand.Execute();
        await Until(() => !h.Vm.IsRecording && h.Vm.RecordingStatus == "Off");
        Assert.False(h.Recorder.IsRecording);
        // Only the bytes after the header are checked.
        Assert.DoesNotContain((byte)0, File.ReadAllBytes(file)[(int)header..]);
    }

    /// <summary>
    /// The settings checkbox is bound both ways to RunAtStartup and to the login item.
    /// </summary>
    [AvaloniaFact]
    public async Task RunAtStartupTurnsTheLoginItemOnAndOff()
    {
        var h = await Shared;
        var box = h.Window.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content as string == "Run the program when system starts");
        box.IsChecked = true;
        Assert.True(h.Vm.RunAtStartup && MacStartupAgent.IsEnabled);
        box.IsChecked = false;
        Assert.False(h.Vm.RunAtStartup || MacStartupAgent.IsEnabled);
    }

    /// <summary>
    /// The seconds box is the only NumericUpDown in the window; its value is saved to the settings
    /// file under the temporary HOME, and the overlay closes by itself after that many seconds.
    /// </summary>
    [AvaloniaFact]
    public async Task HighlighterSecondsAreKept_AndTheOverlayClosesAfterThem()
    {
        var h = await Shared;
        var seconds = h.Window.GetLogicalDescendants().OfType<NumericUpDown>().Single();
        seconds.Value = 5;
        Assert.Equal(5, h.Vm.HighlighterTimeoutSeconds);
        Assert.Contains("\"HighlighterDurationSeconds\":5",
            File.ReadAllText(Path.Combine(Root, ".config", "MeetingControlServer", "settings.json")));

        var shown = DateTime.UtcNow;
        HighlighterOverlayManager.Instance.ShowHighlighter(Colors.Yellow, 40);
        await Until(() => Opened.OfType<HighlighterOverlayWindow>().Any(w => w.IsVisible));
        await Until(() => !HighlighterOverlayManager.Instance.IsActive
            && !Opened.OfType<HighlighterOverlayWindow>().Any(w => w.IsVisible));
        // At least 4.5 seconds for a 5-second timeout allows for timing slack.
        Assert.True((DateTime.UtcNow - shown).TotalSeconds >= 4.5);
        // Puts the timeout back to 15 seconds for later tests.
        seconds.Value = 15;
    }

    /// <summary>
    /// A drag with the pen leaves a stroke in the pen's colour. In spotlight mode, the rendered
    /// frame's alpha at the pointer and at the centre is checked against set bounds.
    /// </summary>
    [AvaloniaFact]
    public async Task HighlighterPenLeavesAStroke_AndTheSpotlightFollowsThePointer()
    {
        await Shared;
        HighlighterOverlayManager.Instance.ShowHighlighter(Colors.Red, 100);
        await Until(() => Opened.OfType<HighlighterOverlayWindow>().Any(w => w.IsVisible && !w.IsSpotlight));
        var pen = Opened.OfType<HighlighterOverlayWindow>().Last(w => w.IsVisible);
        // Drags along y = 200 from x = 100 to x = 400 in 20-pixel moves with the left button held.
        pen.MouseDown(new Point(100, 200), MouseButton.Left);
        for (var x = 120; x <= 400; x += 20) pen.MouseMove(new Point(x, 200), RawInputModifiers.LeftMouseButton);
        pen.MouseUp(new Point(400, 200), MouseButton.Left);
        var stroke = Pixels(pen);
        // Points at x = 150, 250 and 350 lie on the drag, so each must read strongly red: red
        // above 200, green and blue below 40.
        Assert.All([150, 250, 350], x => Assert.True(stroke(x, 200) is (> 200, < 40, < 40, _), $"no stroke at {x}"));

        HighlighterOverlayManager.Instance.ShowHighlighter(Colors.Red, 60, spotlight: true);
        await Until(() => Opened.OfType<HighlighterOverlayWindow>().Any(w => w.IsVisible && w.IsSpotlight));
        var spot = Opened.OfType<HighlighterOverlayWindow>().Last(w => w.IsVisible);
        var centre = new Point(spot.Bounds.Width / 2, spot.Bounds.Height / 2);
        // Moves the pointer to x = 150 on the centre row, away from the centre.
        spot.MouseMove(new Point(150, centre.Y));
        var dim = Pixels(spot);
        // The pixel under the pointer must have alpha below 20, and the centre must have alpha
        // above 100.
        Assert.True(dim(150, (int)centre.Y).A < 20, "the pointer is dimmed");
        Assert.True(dim((int)centre.X, (int)centre.Y).A > 100, "the centre is clear");
        HighlighterOverlayManager.Instance.HideHighlighter();
        await Until(() => !spot.IsVisible);
    }

    /// <summary>The window's rendered frame, read as (R, G, B, A) at a point.</summary>
    private static Func<int, int, (byte R, byte G, byte B, byte A)> Pixels(Window window)
    {
        // The captured frame is locked and copied into a managed array, so the returned reader
        // stays valid after the buffer and frame are disposed.
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        // The buffer holds RowBytes per row, which may be more than width × 4, times the height.
        var bytes = new byte[buffer.RowBytes * buffer.Size.Height];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address, bytes, 0, bytes.Length);
        var (row, rgba) = (buffer.RowBytes, buffer.Format == Avalonia.Platform.PixelFormat.Rgba8888);
        return (x, y) =>
        {
            // Each pixel is 4 bytes: with RowBytes 3200, point (150, 200) starts at 200 × 3200 +
            // 150 × 4 = 640600.
            var i = y * row + x * 4;
            // For any format other than Rgba8888, the first three bytes are read as blue, green,
            // red and swapped into R, G, B order.
            return rgba ? (bytes[i], bytes[i + 1], bytes[i + 2], bytes[i + 3]) : (bytes[i + 2], bytes[i + 1], bytes[i], bytes[i + 3]);
        };
    }

    /// <summary>
    /// A paired phone appears in the list, and confirming Remove in the dialog drops it and makes
    /// its header unauthorized.
    /// </summary>
    [AvaloniaFact]
    public async Task APairedPhoneIsListed_AndRemoveRevokesIt()
    {
        var h = await Shared;
        var header = await Pair(h, "remove-phone", "Remove Phone");
        var item = h.Vm.PairedDevices.Single(d => d.DeviceId == "remove-phone");
        Assert.True(h.Vm.HasPairedDevices);
        Assert.Contains("Remove \"Remove Phone\"?", await Answer(item.RemoveCommand!, "Remove"));
        await Until(() => h.Vm.PairedDevices.All(d => d.DeviceId != "remove-phone"));
        Assert.False(h.Server.Pairing.IsAuthorized(header));
    }

    /// <summary>
    /// Confirming Reset changes the certificate fingerprint, restarts the server, drops every
    /// paired device and redraws the QR code with the new fingerprint.
    /// </summary>
    [AvaloniaFact]
    public async Task ResetIdentityRevokesEveryPhone_WithANewFingerprintAndQr()
    {
        var h = await Shared;
        var header = await Pair(h, "reset-phone", "Reset Phone");
        string old = h.Server.CertificateFingerprint!;
        Assert.Contains(MainWindowViewModel.ResetIdentityQuestion, await Answer(h.Vm.ResetIdentityCommand, "Reset"));
        await Until(() => h.Server.CertificateFingerprint != old && h.Server.IsRunning && h.Vm.PairedDevices.Count == 0);
        Assert.Empty(h.Server.Pairing.Store.Devices);
        Assert.False(h.Server.Pairing.IsAuthorized(header));
        await AssertQrCarries(h, h.Server.CertificateFingerprint!);
    }

    [AvaloniaFact]
    public async Task PickedFoldersAreKept_AndNewFilesLandThere()
    {
        var h = await Shared;
        var (shots, recordings) = (Path.Combine(Root, "picked", "shots"), Path.Combine(Root, "picked", "recordings"));
        // MC_TEST_PICKED_FOLDER stands in for the folder picker; it is cleared afterwards so later
        // picks are not answered by it.
        Environment.SetEnvironmentVariable("MC_TEST_PICKED_FOLDER", shots);
        await h.Vm.ChangeScreenshotFolderCommand.Execute();
        Environment.SetEnvironmentVariable("MC_TEST_PICKED_FOLDER", recordings);
        await h.Vm.ChangeRecordingFolderCommand.Execute();
        Environment.SetEnvironmentVariable("MC_TEST_PICKED_FOLDER", null);

        Assert.Equal((shots, recordings), (h.Vm.ScreenshotFolderPath, h.Vm.RecordingFolderPath));
        Assert.Equal(shots, MacMeetingControlService.ScreenshotFolderProvider!());
        // Started off the UI thread; this recording lands as one .m4a file in the picked
        // recordings folder.
        Assert.True(await Task.Run(() => h.Recorder.StartRecording(false, false, true, "picked")));
        await Task.Run(h.Recorder.StopRecording);
        Assert.Single(Directory.GetFiles(recordings, "picked-*.m4a"));
    }

    /// <summary>
    /// Each feed gives its own answer: a newer version offers Download, which opens the feed's
    /// link; the running version is the latest; and text that is not the feed's JSON cannot be
    /// checked. The terms and privacy links open through the test hook that prints them.
    /// </summary>
    [AvaloniaFact]
    public async Task CheckForUpdateAnswersNewerLatestOrCannotCheck_AndTheLegalLinksOpen()
    {
        var h = await Shared;
        // Waits until any update check started by the first-launch test has read the feed, so the
        // feeds set below are read only by this test's checks.
        await Until(() => DateTime.UtcNow > _launchCheckDone);
        Feed(NewerFeed);
        // Pressing Download prints the newer feed's link through the test hook.
        Assert.Contains("Version 99.0", await Answer(h.Vm.CheckForUpdateCommand, "Download"));
        await Until(() => Printed.ToString().Contains("[Open] https://site.example/mc-99.dmg"));
        // The running build's version in two parts (1.0 against 1.0.0.0) is the same version.
        Feed($$"""{"version":"{{new Version(h.Vm.AppVersion).ToString(2)}}","url":"https://site.example/mc.dmg"}""");
        Assert.Contains($"You have the latest version ({h.Vm.AppVersion})", await Answer(h.Vm.CheckForUpdateCommand, "OK"));
        // A feed that is not JSON leads to the cannot-check answer.
        Feed("<html>502</html>");
        Assert.Contains("Couldn't check for updates", await Answer(h.Vm.CheckForUpdateCommand, "OK"));

        // Both links are opened through the test hook, which prints each one with an [Open]
        // prefix.
        h.Vm.OpenTerms();
        h.Vm.OpenPrivacy();
        Assert.Contains("[Open] https://vendor.example/terms.html", Printed.ToString());
        Assert.Contains("[Open] https://vendor.example/about.html", Printed.ToString());
    }

    /// <summary>
    /// Received notes appear under the Ungrouped section. Search matches note text regardless of
    /// case, and a search with no results hides the sections without showing the empty-library
    /// text.
    /// </summary>
    [AvaloniaFact]
    public async Task TheNotesTreeFollowsTheLibraryAndTheSearch()
    {
        var h = await Shared;
        var notes = h.Vm.Notes;
        var zebra = Receive("tree-1", "Apple review", "we spoke about zebras");
        var plain = Receive("tree-2", "Pear review", "nothing striped");
        // Both notes must be in the first section before searching.
        await Until(() => notes.Sections.FirstOrDefault()?.Notes.Count(n => n.Id.StartsWith("tree-")) == 2);
        Assert.Equal("", notes.Sections[0].Id);   // Ungrouped first
        // "ZEBRA" matches "zebras" in one note's text, so case is ignored and part-word matches
        // count.
        notes.SearchText = "ZEBRA";
        Assert.Equal([zebra.Id], notes.Sections.SelectMany(s => s.Notes).Select(n => n.Id));
        notes.SearchText = "no such words";
        Assert.Empty(notes.Sections);
        // A search that finds nothing is not an empty library: no "No notes yet".
        Assert.False(h.Window.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == notes.EmptyText).IsVisible);
        // The search is cleared and both notes deleted, so later tests start from the same
        // library.
        notes.SearchText = "";
        Library.DeleteNote(zebra.Id);
        Library.DeleteNote(plain.Id);
    }

    /// <summary>
    /// A new group is made and selected, then renamed both on disk and in the sidebar. Deleting it
    /// removes it and moves its note back to Ungrouped.
    /// </summary>
    [AvaloniaFact]
    public async Task GroupsAreMadeRenamedAndDeleted_TheirNotesGoBackToUngrouped()
    {
        var h = await Shared;
        var notes = h.Vm.Notes;
        h.Vm.SelectedPage = HostPage.Notes;   // the group's pane lists its meetings on screen
        var note = Receive("group-1", "Grouped note", "some text");
        // A new group takes the default name "New group" and becomes the selected section.
        await notes.NewSectionCommand.Execute();
        var group = Library.Sections().Single(s => s.Name == "New group");
        Assert.Equal(group.Id, notes.SelectedSection?.Id);

        notes.SectionName = "Clients";
        await notes.RenameSectionCommand.Execute();
        // Reopened reads from disk, so the rename is checked as saved, not only in memory.
        Assert.Equal("Clients", Reopened().Section(group.Id)?.Name);
        // The new name must not appear as plain text in any file of the notes folder.
        Assert.DoesNotContain(Directory.GetFiles(NotesLibrary.DefaultFolder()), f => File.ReadAllText(f).Contains("Clients"));
        await Until(() => h.Vm.TopPages.Any(p => p.SectionId == group.Id && p.Label == "Clients"));

        Library.MoveNote(note.Id, group.Id);
        await Until(() => notes.SelectedSection?.Notes.Count == 1);
        h.Window.UpdateLayout();
        await notes.DeleteSectionCommand.Execute();
        // Deleting the group also changes the note on disk: it now belongs to no group.
        Assert.Null(Reopened().Section(group.Id));
        Assert.Equal("", Reopened().Get(note.Id)!.SectionId);
        await Until(() => h.Vm.TopPages.All(p => p.SectionId != group.Id));
        Library.DeleteNote(note.Id);
    }

    /// <summary>
    /// A note moved into a group is opened from the group's page, then renamed, moved back to
    /// Ungrouped, saved as text and deleted.
    /// </summary>
    [AvaloniaFact]
    public async Task ANoteIsOpenedRenamedMovedSavedAsTextAndDeleted()
    {
        var h = await Shared;
        var notes = h.Vm.Notes;
        var note = Receive("note-1", "Weekly sync", "The budget is approved", "We agreed the budget.");
        var group = Library.CreateSection("Archive");
        Library.MoveNote(note.Id, group.Id);
        await Until(() => h.Vm.TopPages.Any(p => p.SectionId == group.Id));
        h.Vm.SelectedTopPage = h.Vm.TopPages.Single(p => p.SectionId == group.Id);
        // Lays the window out so the group's meeting button exists among the visual descendants.
        h.Window.UpdateLayout();
        var open = h.Window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "groupMeeting");
        open.Command!.Execute(open.CommandParameter);   // the group's list of meetings, clicked
        Assert.True(notes.IsNoteShown);
        Assert.Equal(("Weekly sync", "We agreed the budget."), (notes.NoteTitle, notes.NoteSummary));
        Assert.Contains(notes.NoteLines, l => l.Text == "The budget is approved");

        notes.NoteTitle = "Budget sync";
        await notes.RenameNoteCommand.Execute();
        // Choosing the Ungrouped target moves the note at once; it is then checked on disk.
        notes.NoteSection = notes.MoveTargets.Single(t => t.Id == "");
        Assert.Equal(("Budget sync", ""), (Reopened().Get(note.Id)!.Title, Reopened().Get(note.Id)!.SectionId));

        string saved = Path.Combine(Root, "saved");
        // MC_TEST_SAVE_FOLDER stands in for the save dialog; it is cleared once the save has run.
        Environment.SetEnvironmentVariable("MC_TEST_SAVE_FOLDER", saved);
        await notes.SaveTextCommand.Execute();
        Environment.SetEnvironmentVariable("MC_TEST_SAVE_FOLDER", null);
        string text = File.ReadAllText(Directory.GetFiles(saved).Single());
        Assert.Contains("Budget sync", text);
        Assert.Contains("The budget is approved", text);

        await Answer(notes.DeleteNoteCommand, "Delete");
        // After the delete, the selection falls back to the Ungrouped section.
        await Until(() => Library.Get(note.Id) is null && notes.SelectedSection?.Id == "");
        Library.DeleteSection(group.Id);
    }

    /// <summary>
    /// A sleep notification stops and saves an active recording. A quit waits for the save to
    /// finish, takes any quit made meanwhile into the same wait, and shuts down only after the
    /// recording has ended.
    /// </summary>
    [AvaloniaFact]
    public async Task SleepAndQuitSaveAnActiveRecordingFirst()
    {
        var h = await Shared;
        // QuitLifetime reads ScreenRecorder.Current at shutdown to record whether a recording was
        // still running.
        ScreenRecorder.Current = h.Recorder;
        Assert.True(await Task.Run(() => h.Recorder.StartRecording(false, false, true, "sleep")));
        // Posting the notification stops the recording before the call returns, so the next
        // asserts need no wait.
        NSWorkspace.SharedWorkspace.NotificationCenter.PostNotificationName(NSWorkspace.WillSleepNotification, null);
        Assert.False(h.Recorder.IsRecording);
        Assert.Single(Directory.GetFiles(h.Vm.RecordingFolderPath, "sleep-*.m4a"));

        Assert.True(await Task.Run(() => h.Recorder.StartRecording(false, false, true, "quit")));
        int quits = h.Lifetime.Quits;
        // The save is held at its end, so a second quit comes while it runs.
        var saving = new ManualResetEventSlim();
        Action<bool> hold = _ => saving.Wait(TimeSpan.FromSeconds(10));
        h.Recorder.RecordingStateChanged += hold;
        Click(TrayItem(h, "Quit"));
        // The quit first stops the recording; the save then blocks in the held handler.
        await Until(() => !h.Recorder.IsRecording);
        Click(TrayItem(h, "Quit"));
        Assert.Equal(quits, h.Lifetime.Quits);   // both held until the recording is saved
        saving.Set();
        h.Recorder.RecordingStateChanged -= hold;
        // Once the save is released, the program shuts down exactly once.
        await Until(() => h.Lifetime.Shutdowns == 1);
        Assert.False(h.Lifetime.RecordingAtShutdown);
        Assert.Single(Directory.GetFiles(h.Vm.RecordingFolderPath, "quit-*.m4a"));
    }

    /// <summary>
    /// The program has one tray icon; its menu item is found by exact header.
    /// </summary>
    private static NativeMenuItem TrayItem(DesktopHost h, string header) =>
        TrayIcon.GetIcons(h.App)!.Single().Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == header);

    /// <summary>
    /// Raises the item's Clicked event the way the platform's native menu would.
    /// </summary>
    private static void Click(NativeMenuItem item) => ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();

    /// <summary>Runs a command that asks in a dialog, answers with that button, returns the question.</summary>
    private static async Task<string> Answer(ICommand command, string button)
    {
        // Window count taken before the command, so only a dialog this command opens is answered.
        int before = Opened.Count;
        command.Execute(null);
        var dialog = await NextWindow<ConfirmWindow>(before);
        string text = TextOf(dialog);
        Press(dialog, button);
        // The question text is read before pressing, and the helper returns only after the dialog
        // closes.
        await Until(() => !dialog.IsVisible);
        return text;
    }

    /// <summary>A phone pairs, the person allowing it in the prompt; its header then authorizes.</summary>
    private static async Task<RequestHeader> Pair(DesktopHost h, string id, string name)
    {
        var phone = new DeviceProfile { DeviceId = id, DeviceName = name, DeviceType = "iPhone" };
        int before = Opened.Count;
        // Pairs with the current token; the pairing task completes only after the prompt is
        // answered.
        var pairing = h.Server.Pairing.PairAsync(phone, h.Server.Pairing.Tokens.Current(DateTime.UtcNow));
        Press(await NextWindow<PairingPromptWindow>(before), "Allow");
        // The secret the pairing returned, with the phone's profile, forms the header later
        // requests carry.
        var header = new RequestHeader { ClientDevice = phone, DeviceSecret = (await pairing).DeviceSecret };
        Assert.True(h.Server.Pairing.IsAuthorized(header));
        await Until(() => h.Vm.PairedDevices.Any(d => d.DeviceId == id));
        return header;
    }

    /// <summary>A new pairing token, which redraws the QR code.</summary>
    private static void RollToken(DesktopHost h) => h.Server.Pairing.Tokens.Current(DateTime.UtcNow.AddDays(++_tokenRolls));

    /// <summary>The shown QR code is the one that encodes this host's JSON (same encoder, same pixels).</summary>
    private static async Task AssertQrCarries(DesktopHost h, string fingerprint)
    {
        // An array with one object whose property names and values are the host's QR fields,
        // serialized the way the program does; the ports are fixed at 31854 and 31855 for TLS.
        string json = JsonSerializer.Serialize(new[]
        {
            new
            {
                DeviceId = HostSettings.DeviceId, IpAddress = h.Vm.IpAddress, Port = 31854, MajorVersion = 1, MinorVersion = 1,
                UseTls = true, TlsPort = 31855, CertificateFingerprint = fingerprint,
                PairingToken = h.Server.Pairing.Tokens.Current(DateTime.UtcNow),
            }
        });
        // Error-correction level L, 20 pixels a module and quiet zones, drawn to PNG to match what
        // the view shows.
        using var data = new QRCodeGenerator().CreateQrCode(json, QRCodeGenerator.ECCLevel.L);
        using var expected = new Bitmap(new MemoryStream(new PngByteQRCode(data).GetGraphic(20, drawQuietZones: true)));
        // The shown bitmap and the expected one are both passed through Png, so their bytes can be
        // compared directly.
        await Until(() => h.Vm.QrCodeImage is { } shown && Png(shown).SequenceEqual(Png(expected)));
    }

    /// <summary>
    /// Both sides are encoded by the same Save call, so equal pixels give equal bytes.
    /// </summary>
    private static byte[] Png(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Hands the library a note with one line from a test phone, requires that it was accepted, and
    /// returns the stored note.
    /// </summary>
    private static MeetingNote Receive(string id, string title, string text, string summary = "")
    {
        Assert.True(Library.Receive(new MeetingNoteRequest
        {
            NoteId = id, Title = title, Summary = summary, StartTime = Timestamp.FromDateTime(DateTime.UtcNow),
            Lines = { new MeetingNoteLine { Speaker = "Ann", Text = text } },
        }, "Test Phone"));
        return Library.Get(id)!;
    }

    /// <summary>The notes as a new run would read them from disk.</summary>
    private static NotesLibrary Reopened() =>
        new(NotesLibrary.DefaultFolder(), NotesCipher.ForStore(new KeychainNotesKeyStore()));
}
