/*
 * The phone-facing server for the job tests, started as the program starts it, and the phone's
 * side: the generated client over TLS, trusting the server by its certificate's fingerprint.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Avalonia.Headless;
using Grpc.Net.Client;
using MeetingControlProto;
using MeetingControlServer.Avalonia.Platforms.macOS;
using MeetingControlServer.Avalonia.Services;
using Xunit;
using Client = MeetingControlProto.MeetingControlService.MeetingControlServiceClient;

namespace MeetingControl.Tests;

/// <summary>A phone: its profile and the secret Pair gave it.</summary>
public sealed class TestPhone(string name)
{
    public DeviceProfile Device { get; } = new() { DeviceId = Guid.NewGuid().ToString(), DeviceName = name, DeviceType = "iOS" };
    public string Secret { get; set; } = "";
}

/// <summary>A started GrpcServerManager and a client of it; Dispose stops the server.</summary>
public sealed class RunningServer : IDisposable
{
    GrpcChannel? _channel;

    public RunningServer(GrpcServerManager server)
    {
        Server = server;
        var probe = new TcpListener(IPAddress.Any, 0);
        probe.Start();
        BasePort = ((IPEndPoint)probe.LocalEndpoint).Port - 1;
        probe.Stop();
        Assert.True(server.StartServer(BasePort));
        Reconnect();
    }

    public GrpcServerManager Server { get; }
    /// <summary>The port StartServer is given; TLS listens one above.</summary>
    public int BasePort { get; }
    public Client Client { get; private set; } = null!;

    /// <summary>A new channel trusting the server's present certificate, once the server listens.</summary>
    public void Reconnect()
    {
        PhoneServer.WaitFor(() => Listens(Server.TlsPort));
        _channel?.Dispose();
        var fingerprint = Server.CertificateFingerprint;
        var handler = new SocketsHttpHandler();
        handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) =>
            cert != null && Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256)) == fingerprint;
        _channel = GrpcChannel.ForAddress($"https://localhost:{Server.TlsPort}", new GrpcChannelOptions { HttpHandler = handler });
        Client = new Client(_channel);
    }

    public RequestHeader Header(TestPhone phone) => new()
    {
        MessageFormatMajorVersion = (uint)MessageFormatMajorVersions.V1,
        MessageFormatMinorVersion = (uint)MessageFormatMinorVersions.V1,
        ServerDeviceId = Server.DeviceId,
        ClientDevice = phone.Device,
        DeviceSecret = phone.Secret,
    };

    public StatusRequest Status(TestPhone phone) => new() { RequestHeader = Header(phone) };

    /// <summary>Pair with the QR code's current token unless another is given.</summary>
    public async Task<PairResponse> PairAsync(TestPhone phone, string? token = null) => await Client.PairAsync(new PairRequest
    {
        RequestHeader = Header(phone),
        PairingToken = token ?? Server.Pairing.Tokens.Current(DateTime.UtcNow),
    });

    public async Task<TestPhone> PairedAsync(string name)
    {
        var phone = new TestPhone(name);
        phone.Secret = (await PairAsync(phone)).DeviceSecret;
        Assert.NotEmpty(phone.Secret);
        return phone;
    }

    public void Dispose()
    {
        _channel?.Dispose();
        Server.StopServer();
    }

    static bool Listens(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect("localhost", port);
            return true;
        }
        catch (SocketException) { return false; }
    }
}

/// <summary>
/// The desktop's server, wired as MainWindowViewModel wires it, in the process's test environment
/// (DesktopHost's module initializer points HOME, the notes and the display at a temp folder). The
/// prompt allows a phone unless its name starts with "Denied". Events holds presence ("+name",
/// "-name") and activity notices ("title: text").
/// </summary>
public sealed class PhoneServer : IDisposable
{
    public PhoneServer()
    {
        // The app starts first, as in the program: Avalonia's UI thread is then the headless one,
        // and this recorder, made after the app's, is the one the service uses (Current).
        HeadlessUnitTestSession.GetOrStartForAssembly(GetType().Assembly).Dispatch(() => { }, default).Wait();
        Recorder = ScreenRecorder.Create();
        Recorder.RecordingFolderProvider = () => Recordings;
        MacMeetingControlService.ScreenshotFolderProvider = () => Screenshots;
        var server = new GrpcServerManager(Guid.NewGuid().ToString(), "Test Mac") { PairingPrompt = Approve };
        server.OnClientConnected += (name, _) => Events.Enqueue("+" + name);
        server.OnClientDisconnected += name => Events.Enqueue("-" + name);
        server.OnPhoneActivity += (title, text) => Events.Enqueue($"{title}: {text}");
        Server = new RunningServer(server);
    }

    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Jobs.DesktopHost.Root, "phone")).FullName;
    public string Screenshots => Path.Combine(Root, "Screenshots");
    public string Recordings => Path.Combine(Root, "Recordings");
    public IScreenRecorder Recorder { get; }
    public RunningServer Server { get; }
    public ConcurrentQueue<string> Events { get; } = new();

    public static Task<bool> Approve(DeviceProfile phone, CancellationToken _) =>
        Task.FromResult(!phone.DeviceName.StartsWith("Denied"));

    /// <summary>Waits up to 10 s for the condition, then asserts it.</summary>
    public static void WaitFor(Func<bool> condition)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !condition() && DateTime.UtcNow < end;)
            Thread.Sleep(20);
        Assert.True(condition());
    }

    public void Dispose()
    {
        Server.Dispose();
        Recorder.StopRecording();
        MacMeetingControlService.ScreenshotFolderProvider = null;
    }
}

[CollectionDefinition(nameof(PhoneServer), DisableParallelization = true)]
public class PhoneServerCollection : ICollectionFixture<PhoneServer>;
