/*
 * Runs the phone-facing gRPC server for this Mac and keeps the state around it. StartServer loads
 * or creates the persisted TLS certificate and builds a Kestrel host that accepts only HTTP/2 over
 * TLS, on port + 1. It registers the Mac adapters, pairing authority, audio hub, caption bar and
 * notes library as singletons, then runs the host on a background task and advertises it over
 * mDNS. Presence, revocation and activity callbacks from PhonePresence, PairingAuthority and
 * PhoneActivityTracker are wired in the constructor and re-raised as this class's events.
 * StopServer undoes a start, and ResetIdentity revokes every phone and restarts with a new
 * certificate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AVFoundation;
using CoreMedia;
using Foundation;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MeetingControlProto;
using MeetingControlServer.Avalonia.Platforms.macOS;
using MeetingControl.Helpers;
using MeetingControl.Captions;
using MeetingControl.Notes;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ScreenCaptureKit;

namespace MeetingControlServer.Avalonia.Services
{
    /// <summary>
    /// Manages the gRPC server lifecycle
    /// Handles server startup, shutdown, and client connection state
    /// </summary>
    public class GrpcServerManager : IHostIdentity
    {
        /// <summary>
        /// _app is both the running host and the running flag: IsRunning reads it, StartServer
        /// won't build a second host while it is set, and every failure path puts it back to null.
        /// </summary>
        private WebApplication? _app;
        private readonly string _deviceId;
        private readonly string _deviceName;
        /// <summary>
        /// Cancels the RunAsync call started in StartServer; a new source is made for each start
        /// and disposed by StopServer.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set only after a successful load; UseTls and the Kestrel HTTPS listener both depend on
        /// it, and a failed load leaves it null.
        /// </summary>
        private X509Certificate2? _certificate;
        /// <summary>
        /// Rebuilt on every start and kept here so the revocation handler can end a revoked
        /// device's audio stream.
        /// </summary>
        private MeetingControl.Audio.MeetingAudioHub? _meetingAudioHub;
        /// <summary>
        /// Drives _presence.Tick at the tracker's CheckInterval; created on start and disposed on
        /// stop.
        /// </summary>
        private Timer? _presenceTimer;
        /// <summary>
        /// Token from NSProcessInfo.BeginActivity, held while serving and handed back to
        /// EndActivity on stop; null when no activity is open.
        /// </summary>
        private NSObject? _serving;

        /// <summary>Fires on the first heartbeat, connection or diagnostic from a phone.</summary>
        public event Action<string, string>? OnClientConnected;

        /// <summary>Fires once a connected phone has been silent long enough to be gone.</summary>
        public event Action<string>? OnClientDisconnected;

        /// <summary>Fires when server status changes (started, stopped, error).</summary>
        public event Action<string>? OnServerStatusChanged;
        
        /// <summary>
        /// Checks if the server is currently running.
        /// </summary>
        public bool IsRunning => _app != null;
        
        /// <summary>
        /// SHA-256 fingerprint of the server's TLS certificate, for out-of-band verification.
        /// Null while the TLS endpoint isn't available.
        /// </summary>
        public string? CertificateFingerprint { get; private set; }

        /// <summary>The port the TLS endpoint listens on.</summary>
        public int TlsPort { get; private set; }
        /// <summary>True while the TLS endpoint is available.</summary>
        public bool UseTls => _certificate != null;

        /// <summary>The running server, for views that ask it to reset its identity.</summary>
        public static GrpcServerManager? Instance { get; private set; }

        /// <summary>
        /// Registration-token issuance and verification.
        /// Public so the registration RPC can reach it.
        /// </summary>
        public MeetingControl.Security.PairingAuthority Pairing { get; }

        /// <summary>
        /// Asks the owner to approve a pairing request. Wired by MainWindow to a confirmation
        /// dialog. Left unwired, a request is refused: with nothing to ask, approving would hand
        /// out trust without anyone seeing it.
        /// </summary>
        public Func<DeviceProfile, CancellationToken, Task<bool>>? PairingPrompt { get; set; }

        /// <summary>
        /// No override of the token lifetime; the issuer's own default applies.
        /// </summary>
        private static TimeSpan? TestTokenLifetime()
        {
            return null;
        }

        /// <summary>
        /// Phones currently connected, for the connection dialog. Empty while the server isn't running.
        /// </summary>
        public List<ServerConnectionInfo> Connections { get; } = [];

        /// <summary>
        /// Tracks which phones are connected and raises Connected and Disconnected; fed by
        /// NotifyClientSeen, NotifyClientDisconnected, revocations and the presence timer.
        /// </summary>
        private readonly PhonePresence _presence = new();
        private readonly PhoneActivityTracker _activity = new();

        /// <summary>When the caption bar is on, connection and microphone events are shown there.</summary>
        public bool EnableCaptionBar { get; set; } = true;
        
        /// <summary>macOS-only: mDNS registration so phones find this machine without scanning.</summary>
        private readonly BonjourAdvertiser _advertiser = new();

        /// <summary>Unpairs a revoked phone everywhere the server still holds it.</summary>
        public GrpcServerManager(string deviceId, string deviceName, string? pairedDevicesFile = null)
        {
            _deviceId = deviceId;
            _deviceName = deviceName;
            // Subscribed once here rather than per start, so notices keep reaching ShowNotice
            // across stop and start.
            _activity.Notice += ShowNotice;
            // The authority asks ApprovePairingAsync, which reads PairingPrompt when a request
            // arrives, so a prompt wired after construction still decides requests.
            Pairing = new MeetingControl.Security.PairingAuthority(
                new MeetingControl.Security.PairedDeviceStore(pairedDevicesFile ?? DefaultPairedDevicesFile),
                new MeetingControl.Security.PairingTokenIssuer(TestTokenLifetime()),
                ApprovePairingAsync);
            // A revoked phone is torn down in three places: its meeting audio stream, the caption
            // bar's device entry, and presence tracking. The null-conditionals let this run before
            // the first start, when there is no hub or bar yet.
            Pairing.DeviceRevoked += id =>
            {
                _meetingAudioHub?.End(id);
                CaptionBar?.DeviceDisconnected(id);
                _presence.Removed(id);
            };
            _presence.Connected += (name, type) =>
            {
                Console.WriteLine($"[GrpcServerManager] {name} is connected");
                OnClientConnected?.Invoke(name, type);
            };
            
            _presence.Disconnected += (name, why) =>
            {
                // Only a timeout is logged here; a phone that left any other way still raises
                // OnClientDisconnected.
                if (why ==  PhoneLeft.StoppedAnswering)
                    Console.WriteLine($"[GrpcServerManager] {name} stopped answering: no longer connected");
                OnClientDisconnected?.Invoke(name);
            };
            // The last instance constructed is the one views reach through Instance.
            Instance = this;
        }
        
        /// <summary>Where the paired-device register is kept by default, next to the certificate.</summary>
        public static string DefaultPairedDevicesFile => Path.Combine(HostSettings.Folder, "paired_devices.json");
        
        /// <summary>
        /// With no prompt wired, the request resolves to false at once, so pairing is refused
        /// rather than left waiting.
        /// </summary>
        private Task<bool> ApprovePairingAsync(DeviceProfile device, CancellationToken cancel)
            => PairingPrompt?.Invoke(device, cancel) ?? Task.FromResult(false);

        /// <summary>
        /// This machine's identity. The desktop server doesn't serve the admin API, but
        /// <see cref="IHostIdentity"/> is its only route into <see cref="Services.ClientConfigurationService"/>.
        /// </summary>
        public string DeviceId => _deviceId;
        public string DeviceName => _deviceName;

        /// <summary>
        /// Tells the caption bar that the phone is connected, for the dialog's status line and to
        /// show the connection on the bar. Called from the connect handler.
        /// </summary>
        public void NotifyClientSeen(DeviceProfile device) => _presence.Seen(device);

        /// <summary>Called when a phone's connection ends, clean or not.</summary>
        public void NotifyClientDisconnected(DeviceProfile device) => _presence.Left(device.DeviceId);

        /// <summary>A phone does something worth a notice: (title, text).</summary>
        public event Action<string, string>? OnPhoneActivity;

        /// <summary>
        /// Shows a local notice for a phone doing something. Used when nothing is watching the
        /// activity from the streams, which is every camera port forward: those open fresh
        /// connections the server's stream callbacks never hear about.
        /// </summary>
        private void ShowNotice(string title, string text)
        {
            Console.WriteLine($"[Notice] {title} {text}");
            OnPhoneActivity?.Invoke(title, text);
        }

        /// <summary>
        /// Reports the phone doing <paramref name="activity"/> and relays it onward: to the bar
        /// and to the viewer a notice tells <paramref name="clientName"/>, both on the activity
        /// lifecycle stream and here.
        /// </summary>
        public void NotifyPhoneActivity(PhoneActivity activity, string deviceId, string clientName)
            => _activity.Started(activity, deviceId, clientName,
                arrestsClient: activity != PhoneActivity.Stream);

        /// <summary>Clears the notice once a phone's stream has gone, for whatever reason.</summary>
        public event Action? OnNoticeClosing;

        /// <summary>
        /// Announces the recording about to start, let the notice hold the screen through the
        /// picker, and dismisses the notice before anything starts. Using a camera or the
        /// microphone produces nothing to see, so for those this only relays and returns at once.
        /// </summary>
        public async Task AnnounceRecordingAsync(PhoneActivity activity, string clientName)
        {
            // Every activity is announced first; only a screen share then holds the caller through
            // the delay and closing steps below.
            _activity.Announce(activity, clientName);
            if (activity != PhoneActivity.ScreenShare)
                return;

            // Holds the caller for the notice's BeforeRecording interval so the announcement stays
            // up before capture begins.
            await Task.Delay(PhoneActivityNotice.BeforeRecording);
            Console.WriteLine("[Notice] taken off the screen");
            OnNoticeClosing?.Invoke();
            // The extra 300 ms keeps the caller waiting after OnNoticeClosing is raised, giving
            // listeners time to take the notice down before the recording starts.
            await Task.Delay(TimeSpan.FromMilliseconds(300));
        }

        /// <summary>The phone's share or recording did not begin.</summary>
        public void NotifyRecordingNotStarted(PhoneActivity activity, string clientName)
            => _activity.NotStarted(activity, clientName);

        /// <summary>The phone's own stream has stopped; anything hanging off it must end too.</summary>
        public void NotifyRecordingEnded() => _activity.RecordingEnded();

        /// <summary>The collapsible bar, when the caption bar is on. The app shows it, respecting its own defaults.</summary>
        public static CaptionBarController? CaptionBar { get; private set; }
        
        /// <summary>The notes library, built once and shared by the gRPC service and the settings window.</summary>
        private static readonly Lazy<NotesLibrary> _notes = new(() => new NotesLibrary(
            NotesLibrary.DefaultFolder(), NotesCipher.ForStore(NotesKeyStore())));
        /// <summary>
        /// The first read builds the library; Lazy's default mode is thread-safe, so the settings
        /// window and the gRPC service get one instance even if both read it at once.
        /// </summary>
        public static NotesLibrary Notes => _notes.Value;
        /// <summary>Open notes, and the OS prompt only when no key has been saved yet.</summary>
        private static INotesKeyStore NotesKeyStore()
            => new KeychainNotesKeyStore();
        /// <summary>Where the certificate lives, so trusting it doesn't depend on where the app was launched.</summary>
        private static ITlsKeyPasswordStore TlsPasswordsFor(string pfxPath)
            => new KeychainTlsPasswordStore(pfxPath);

        /// <summary>Where the server's TLS certificate (and its private key) are kept.</summary>
        public static string CertificatePath => Path.Combine(HostSettings.Folder, "server.pfx");
            
        /// <summary>
        /// The fixed port the server is reachable on. One per host; a phone that finds the moved
        /// host again over mDNS corrects its entry without escalating to a security problem.
        /// </summary>
        public static int HostPort => 31854;

        /// <summary>
        /// Starts the gRPC server on the given port
        /// </summary>
        /// <param name="port">Port to listen on (default: the well-known port)</param>
        /// <returns>True if server started successfully</returns>
        public bool StartServer(int port = 0)
        {
            // A second call while running changes nothing and still reports success, even when a
            // different port is asked for.
            if (_app != null)
            {
                Console.WriteLine("[GrpcServerManager] Server already running");
                return true;
            }

            // Zero or negative means the fixed HostPort; the TLS listener then sits one above it,
            // so 31854 gives 31855.
            if (port <= 0)
                port = HostPort;
            
            var interval = MeetingControlServer.Services.ConnectedDeviceTracker.CheckInterval;
            // The first tick comes one interval after start; StopServer disposes the timer, so the
            // next start makes a new one.
            _presenceTimer ??= new Timer(_ => _presence.Tick(), null, interval, interval);

            try
            {
                // Addresses are read before the certificate because LoadOrCreate takes them along
                // with the device name.
                var localIPs = GetLocalIPAddresses();
                
                // Cleared first so a restart never lists addresses from the previous run.
                Connections.Clear();
                // Only tlsPort gets a listener; port itself is reported in Connections and
                // advertised alongside tlsPort, but nothing listens on it.
                var tlsPort = port + 1;
                try
                {
                    // The certificate is the host's identity, persisted so it survives restarts
                    // and can be shown for out-of-band verification (trust-on-first-use).
                    var pfxPath = CertificatePath;
                    // The PFX password comes from a keychain-backed store built for this path; any
                    // failure here ends the start before a host is built.
                    _certificate = CertificateGenerator.LoadOrCreate(pfxPath, _deviceName, localIPs,
                        TlsPasswordsFor(pfxPath));
                    // The fingerprint and TlsPort are set only after a successful load, so they
                    // describe the certificate this run serves.
                    CertificateFingerprint = CertificateGenerator.GetFingerprintSha256(_certificate);
                    TlsPort = tlsPort;
                    Console.WriteLine($"[GrpcServerManager] TLS cert fingerprint (SHA-256): {CertificateFingerprint}");
                }
                catch (Exception certEx)
                {
                    // Without a certificate there is no way in at all, so the start is abandoned
                    // rather than serving without TLS; _app is still null, so IsRunning stays
                    // false.
                    Console.WriteLine($"[GrpcServerManager] Cannot start: no TLS certificate ({certEx.Message})");
                    _certificate = null;
                    OnServerStatusChanged?.Invoke($"Failed to start: secure connection unavailable ({certEx.Message})");
                    return false;
                }

                var builder = WebApplication.CreateBuilder();
                
                // Copied to a local so the Kestrel callback, which runs later, binds this run's
                // certificate even if the field changes.
                var cert = _certificate;
                builder.WebHost.ConfigureKestrel(options =>
                {
                    // Cert verification on the first 1080p MJPEG frame takes ~2.7s; give the
                    // H2 connection enough flow-control window for a few pending 1.5MB frames
                    // so a slow handshake doesn't stall the frame that triggered it.
                    options.Limits.Http2.InitialConnectionWindowSize = 4 * 1024 * 1024;
                    // With frames of about 1.5 MB, the 4 MiB connection window (4,194,304 bytes)
                    // holds about two and a half frames in flight across all streams, and each 2
                    // MiB stream window holds one.
                    options.Limits.Http2.InitialStreamWindowSize = 2 * 1024 * 1024;
                    
                    options.ListenAnyIP(tlsPort, listenOptions =>
                    {
                        // Connection middleware added before UseHttps runs ahead of the TLS
                        // handshake, so a connection NetworkDiagnosis.ArrivedOnTunnel flags is
                        // aborted without negotiating TLS.
                        listenOptions.Use(next => async connection =>
                        {
                            // The local end point is the address of this Mac the phone reached; a
                            // non-IP end point gives null here, and null is what the check
                            // receives.
                            var source = (connection.LocalEndPoint as IPEndPoint)?.Address.ToString();
                            // Interfaces are listed afresh for every connection, so the check uses
                            // the interfaces as they are now rather than as they were at start.
                            if (MeetingControl.Services.NetworkDiagnosis.ArrivedOnTunnel(LocalAddressesByInterface(), source))
                            {
                                Console.WriteLine($"[GrpcServerManager] refused a connection on a VPN address ({source})");
                                connection.Abort();
                                return;
                            }
                            await next(connection);
                        });
                        // Phone -> Mac connections are HTTP/2-over-TLS (gRPC).
                        listenOptions.Protocols =
                            Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2;
                        listenOptions.UseHttps(cert);
                    });
                });
                
                // Add gRPC services
                builder.Services.AddGrpc();
                
                // Register platform-specific services
                builder.Services.AddSingleton<IAudioControl, MacAudioControlAdapter>();
                builder.Services.AddSingleton<IWebcamInfo, MacWebcamAdapter>();
                builder.Services.AddSingleton<IScreenCapture, MacScreenCapture>();
                builder.Services.AddSingleton<IScreenRecorderAccessor, ScreenRecorderAccessor>();
                builder.Services.AddSingleton<IHighlighter, HighlighterAdapter>();
                builder.Services.AddSingleton<IClipSelection, ClipSelectionAdapter>();
                // The host exposes this instance, so services see the same DeviceId and DeviceName
                // the constructor received.
                builder.Services.AddSingleton<IHostIdentity>(this);
                // The same PairingAuthority instance is shared, so approvals the services request
                // go through PairingPrompt and revocations reach the handler wired in the
                // constructor.
                builder.Services.AddSingleton(Pairing);
                builder.Services.AddSingleton<
                    IRequestTransport,
                    KestrelRequestTransport>();
                // A new hub for each start; the previous run's hub is replaced in the field.
                var meetingAudioHub = new MeetingControl.Audio.MeetingAudioHub(
                    new MacMeetingAudioSource());
                _meetingAudioHub = meetingAudioHub;
                builder.Services.AddSingleton(meetingAudioHub);
                // A phone recording its audio holds the microphone silently; the viewer learns
                // of it here.
                _activity.Watch(meetingAudioHub);
                // Only present when the caption bar is enabled.
                if (EnableCaptionBar)
                {
                    // The bar is static and created once, so it outlives restarts; each new hub
                    // still has to connect its StreamingChanged event to it.
                    CaptionBar ??= new CaptionBarController(new MacCaptionBarView());
                    meetingAudioHub.StreamingChanged += CaptionBar.DeviceStreaming;
                    builder.Services.AddSingleton(CaptionBar);
                }
                builder.Services.AddSingleton(Notes);
                
                // From here _app is set, so IsRunning reports true before the host has started
                // listening.
                _app = builder.Build();
                
                // Register gRPC service (Mac side)
                _app.MapGrpcService<MacMeetingControlService>();
                
                // The plaintext listener is gone (phone registration): TLS is the only way in.
                foreach (var ip in localIPs)
                {
                    // One entry per preferred local address, all carrying the base port rather
                    // than the TLS port, for the connection dialog.
                    Connections.Add(new ServerConnectionInfo
                    {
                        IpAddress = ip,
                        Port = port,
                        DeviceId = _deviceId,
                        MajorVersion = 1,
                        MinorVersion = 1
                    });
                    Console.WriteLine($"[GrpcServerManager] Server listening on: {ip}:{tlsPort} (TLS)");
                }

                _cts = new CancellationTokenSource();
                
                // Run the server in a background task (non-blocking)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Kestrel binds tlsPort inside RunAsync, so a bind failure shows up only
                        // in the log below, after StartServer has already returned true.
                        await _app.RunAsync(_cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        Console.WriteLine("[GrpcServerManager] Server stopped by cancellation");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[GrpcServerManager] Server error: {ex.Message}");
                    }
                });
                
                Console.WriteLine($"[GrpcServerManager] Server started, TLS (HTTPS/h2) on port {tlsPort}; no plaintext port");
                
                // The host app isn't a document app and must not be App Nap'd.
                _serving ??= NSProcessInfo.ProcessInfo.BeginActivity(
                    NSActivityOptions.UserInitiatedAllowingIdleSystemSleep,
                    "Serving paired phones");
                
                // Advertise the host so phones can find it without a subnet scan.
                _advertiser.Advertise(_deviceName, _deviceId, port,
                    tlsPort);
                
                // Warm the global Core Audio objects and the first CMIO device list now,
                // so the first GetStatus from a client doesn't eat the ~500 ms one-time init.
                _ = Task.Run(() =>
                {
                    try
                    {
                        // Any failure here is only logged by exception type; the start has already
                        // succeeded.
                        MacWebcamControl.HasWebcam();
                        MacAudioControl.HasMicrophone();
                        MacAudioControl.HasSpeaker();
                        MacAudioControl.GetOutputVolume();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[GrpcServerManager] Warm-up: {ex.GetType().Name}");
                    }
                });
                
                return true;
            }
            catch (Exception ex)
            {
                // A failure after the certificate loaded lands here; _app is cleared so the next
                // StartServer attempts a full start again.
                Console.WriteLine($"[GrpcServerManager] Failed to start server: {ex.Message}");
                Console.WriteLine($"[GrpcServerManager] Stack trace: {ex.StackTrace}");
                OnServerStatusChanged?.Invoke($"Failed to start: {ex.Message}");
                _app = null;
                return false;
            }
        }

        /// <summary>
        /// Abandons the current identity: revokes every paired phone, discards the certificate
        /// bound into their trust, and starts over. Called when the certificate claimed for this
        /// host is found to be spoofing it.
        /// </summary>
        public bool ResetIdentity(int port = 0)
        {
            // revoked is a count, used only for the log line below.
            var revoked = Pairing.RevokeAll();
            // The server stops before the certificate is reset; StopServer also withdraws the mDNS
            // record.
            StopServer();
            CertificateGenerator.Reset(CertificatePath, TlsPasswordsFor(CertificatePath));
            Console.WriteLine($"[GrpcServerManager] Identity reset: {revoked} phone(s) removed, a new certificate");
            // Starting again runs LoadOrCreate after the reset, and its fingerprint replaces
            // CertificateFingerprint.
            return StartServer(port);
        }

        /// <summary>
        /// Stops the gRPC server
        /// </summary>
        public void StopServer()
        {
            // These run before the _app check, so StopServer after a failed start still withdraws
            // the advertisement, ends the activity and disposes the timer.
            _advertiser.Stop();
            if (_serving != null)
            {
                NSProcessInfo.ProcessInfo.EndActivity(_serving);
                _serving = null;
            }
            
            _presenceTimer?.Dispose();
            _presenceTimer = null;
            
            if (_app == null)
                return;
                
            try
            {
                // Cancelling the token ends RunAsync on the background task; StopAsync then gets
                // at most 5 seconds, and a longer shutdown is not waited for.
                _cts?.Cancel();
                _app.StopAsync().Wait(TimeSpan.FromSeconds(5));
                Console.WriteLine("[GrpcServerManager] Server stopped");
                OnServerStatusChanged?.Invoke("Server stopped");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GrpcServerManager] Error stopping server: {ex.Message}");
            }
            finally
            {
                // The finally clears state even when stopping throws, so IsRunning turns false and
                // a new start can proceed.
                _app = null;
                _cts?.Dispose();
                _cts = null;
                Connections.Clear();
            }
        }
        
        /// <summary>
        /// Gets all local IP addresses for server info.
        /// </summary>
        private List<string> GetLocalIPAddresses()
            => MeetingControl.Services.NetworkDiagnosis.PreferredMacAddresses(LocalAddressesByInterface()).ToList();

        /// <summary>Every running, non-tunnel interface's IPv4 address, with the interface it is on.</summary>
        internal static List<(string InterfaceName, string Address)> LocalAddressesByInterface()
        {
            var found = new List<(string, string)>();
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down or of Tunnel type are skipped, so tunnel addresses
                    // never enter the advertised list.
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                        nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                        continue;

                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 unicast addresses are kept; IPv6 addresses are ignored.
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                            found.Add((nic.Name, addr.Address.ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                // On error the addresses gathered so far are returned, possibly none, so callers
                // see a shorter list instead of an exception.
                Console.WriteLine($"[GrpcServerManager] Error getting IP addresses: {ex.Message}");
            }

            return found;
        }

    }
}
