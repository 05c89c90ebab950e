/*
 * The stand-in for the phone app: a console client that plays the paired iPhone's part, so every
 * phone-facing job can be run by hand. It reads the QR code's text (the JSON the Status page
 * encodes), trusts the server only when its TLS certificate's SHA-256 fingerprint equals the QR's,
 * pairs, keeps its device id, name and secret in a small JSON file, and runs one command per RPC,
 * printing the reply's header error code and the fields that matter, a line each.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using MeetingControlProto;
using Client = MeetingControlProto.MeetingControlService.MeetingControlServiceClient;

namespace MeetingControl.Phone;

/// <summary>What the phone keeps between runs: its own identity and the secret Pair handed out.</summary>
internal sealed record PhoneState(string DeviceId, string DeviceName, string? DeviceSecret);

internal static class Program
{
    private const string Usage = """
        usage: phone (--qr '<json>' | --qr-file PATH) [--host ADDRESS] [--state PATH] [--name NAME] COMMAND
        commands: pair | connect | ping | disconnect | mute-mic on|off | mute-speaker on|off | volume N
          | webcam on|off | screenshot FILE | clip-show | clip-cancel | clip FILE
          | record-start [--video|--audio] [--speaker] [--mic] [--prefix NAME] [--seconds N] | record-stop
          | premium | highlight [--mode standard|spotlight] [--color #RRGGBB] [--opacity N] | highlight-off
          | captions TEXT | note FILE.json | audio SECONDS
        """;

    /// <summary>Options that take no value.</summary>
    private static readonly string[] Flags = ["--video", "--audio", "--speaker", "--mic"];

    public static async Task<int> Main(string[] args)
    {
        var opts = new Dictionary<string, string>();
        var words = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) words.Add(args[i]);
            else if (Flags.Contains(args[i])) opts[args[i]] = "";
            else if (i + 1 < args.Length) opts[args[i]] = args[++i];
            else return Fail($"{args[i]} needs a value");
        }
        if (words.Count == 0 || !(opts.ContainsKey("--qr") || opts.ContainsKey("--qr-file")))
            return Fail(null);

        try
        {
            // The Status page encodes a one-element array.
            using var doc = JsonDocument.Parse(opts.GetValueOrDefault("--qr") ?? File.ReadAllText(opts["--qr-file"]));
            var qr = doc.RootElement[0];
            var serverId = qr.GetProperty("DeviceId").GetString() ?? "";
            var fingerprint = qr.GetProperty("CertificateFingerprint").GetString() ?? "";
            var port = qr.GetProperty("TlsPort").GetInt32();
            var host = opts.GetValueOrDefault("--host") ?? qr.GetProperty("IpAddress").GetString() ?? "";

            var statePath = opts.GetValueOrDefault("--state") ?? "phone-state.json";
            var state = File.Exists(statePath)
                ? JsonSerializer.Deserialize<PhoneState>(File.ReadAllText(statePath))!
                : new PhoneState(Guid.NewGuid().ToString(), "Phone Stand-in", null);
            if (opts.TryGetValue("--name", out var name)) state = state with { DeviceName = name };

            var header = new RequestHeader
            {
                MessageFormatMajorVersion = (uint)MessageFormatMajorVersions.V1,
                MessageFormatMinorVersion = (uint)MessageFormatMinorVersions.V1,
                ServerDeviceId = serverId,
                ClientDevice = new DeviceProfile { DeviceId = state.DeviceId, DeviceName = state.DeviceName, DeviceType = "iOS" },
                DeviceSecret = state.DeviceSecret ?? "",
            };
            var status = new StatusRequest { RequestHeader = header };

            // The certificate is self-signed: its fingerprint (uppercase hex, as the QR holds it)
            // is the only thing trusted.
            var handler = new SocketsHttpHandler();
            handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) =>
                cert is not null && fingerprint.Length > 0 && string.Equals(
                    Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256)), fingerprint, StringComparison.OrdinalIgnoreCase);
            using var channel = GrpcChannel.ForAddress($"https://{host}:{port}", new GrpcChannelOptions { HttpHandler = handler });
            var client = new Client(channel);

            string Arg(int n) => words.Count > n ? words[n] : throw new ArgumentException($"{words[0]} needs an argument");
            bool On(int n) => Arg(n) switch { "on" => true, "off" => false, var s => throw new ArgumentException($"on or off, not {s}") };

            switch (words[0])
            {
                case "pair":
                    var paired = await client.PairAsync(new PairRequest { RequestHeader = header, PairingToken = qr.GetProperty("PairingToken").GetString() ?? "" });
                    Line("error_code", (ResponseErrorCodes)paired.ResponseHeader.ErrorCode);
                    Line("status", paired.Status);
                    if (paired.Status != PairStatus.PairingSucceeded) return 1;
                    File.WriteAllText(statePath, JsonSerializer.Serialize(state with { DeviceSecret = paired.DeviceSecret }));
                    Line("saved", Path.GetFullPath(statePath));
                    return 0;
                case "connect": return Print(await client.ConnectAsync(status), "is_premium_build_enabled", "supports_meeting_audio", "supports_caption_bar", "supports_meeting_notes");
                case "ping": return Print(await client.PingAsync(status), "is_recording_audio", "is_recording_video", "recording_elapsed_seconds", "is_highlighter_active");
                case "disconnect": return Print(await client.DisconnectAsync(status));
                case "mute-mic": return Print(await client.MuteMicrophoneAsync(new MicrophoneMuteRequest { RequestHeader = header, ShouldMute = On(1) }));
                case "mute-speaker": return Print(await client.MuteSpeakerAsync(new SpeakerMuteRequest { RequestHeader = header, ShouldMute = On(1) }));
                case "volume": return Print(await client.SetSpeakerVolumeAsync(new SpeakerVolumeRequest { RequestHeader = header, RequestedSpeakerVolume = int.Parse(Arg(1)) }));
                case "webcam": return Print(await client.SwitchWebCamAsync(new WebCamSwitchRequest { RequestHeader = header, ShouldTurnOff = !On(1) }));
                case "screenshot": return await Capture(client.CaptureScreen(status), Arg(1));
                case "clip-show": return Print(await client.ShowCaptureScreenClipWindowAsync(status));
                case "clip-cancel": return Print(await client.CancelCaptureScreenClipWindowAsync(status));
                case "clip": return await Capture(client.CaptureClippedScreen(status), Arg(1));
                case "record-start":
                    var seconds = uint.Parse(opts.GetValueOrDefault("--seconds") ?? "0");
                    return Print(await client.StartRecordingAsync(new StartRecordingRequest
                    {
                        RequestHeader = header,
                        EnableVideoCapture = !opts.ContainsKey("--audio"),
                        EnableSpeakerCapture = opts.ContainsKey("--speaker"),
                        EnableMicrophoneCapture = opts.ContainsKey("--mic"),
                        RecordingFileNamePrefix = opts.GetValueOrDefault("--prefix") ?? "",
                        EnableDuration = seconds > 0,
                        DurationInSeconds = seconds,
                    }), "is_recording_audio", "is_recording_video", "honors_recording_length");
                case "record-stop": return Print(await client.StopRecordingAsync(status), "is_recording_audio", "is_recording_video", "recording_elapsed_seconds");
                case "premium": return Print(await client.EnablePremiumEditionAsync(status), "is_premium_build_enabled");
                case "highlight":
                    return Print(await client.EnableScreenHighlighterAsync(new EnableHighlighterRequest
                    {
                        RequestHeader = header,
                        Mode = Enum.Parse<HighlighterMode>(opts.GetValueOrDefault("--mode") ?? "standard", ignoreCase: true),
                        Color = opts.GetValueOrDefault("--color") ?? "#FFFF00",
                        Opacity = int.Parse(opts.GetValueOrDefault("--opacity") ?? "50"),
                    }), "is_highlighter_active", "highlighter_mode");
                case "highlight-off": return Print(await client.DisableScreenHighlighterAsync(status), "is_highlighter_active");
                case "captions":
                    var captions = new CaptionsDisplayRequest { RequestHeader = header };
                    captions.Lines.Add(new CaptionLine { Speaker = "Phone", Text = Arg(1), IsFinal = true });
                    return Print(await client.UpdateCaptionsAsync(captions),
                        "supports_caption_bar", "caption_bar_shows_another_device", "caption_bar_hidden_by_user", "caption_bar_hidden_from_capture");
                case "note":
                    // Only the note's fields come from the file; the header is this client's.
                    var note = JsonParser.Default.Parse<MeetingNoteRequest>(File.ReadAllText(Arg(1)));
                    note.RequestHeader = header;
                    return Print(await client.SaveMeetingNoteAsync(note), "supports_meeting_notes");
                case "audio": return await Listen(client, header, int.Parse(Arg(1)));
                default: return Fail($"unknown command {words[0]}");
            }
        }
        catch (RpcException e)
        {
            // A refused streaming call, or no server to reach.
            Line("status", e.StatusCode);
            Line("detail", e.Status.Detail);
            return 1;
        }
        catch (Exception e) when (e is IOException or JsonException or FormatException or ArgumentException or KeyNotFoundException or InvalidOperationException)
        {
            return Fail(e.Message);
        }
    }

    /// <summary>Prints the header's error code and the named header fields, then the reply's own fields.</summary>
    private static int Print(IMessage reply, params string[] headerFields)
    {
        var failed = false;
        foreach (var field in reply.Descriptor.Fields.InFieldNumberOrder())
        {
            switch (field.Accessor.GetValue(reply))
            {
                case ResponseHeader h:
                    Line("error_code", (ResponseErrorCodes)h.ErrorCode);
                    failed = h.HasError;
                    foreach (var n in headerFields)
                        Line(n, ResponseHeader.Descriptor.FindFieldByName(n).Accessor.GetValue(h));
                    break;
                case IMessage nested: Print(nested); break;
                case ByteString or null: break;
                case var value: Line(field.Name, value); break;
            }
        }
        return failed ? 1 : 0;
    }

    /// <summary>Joins a capture's chunks by index into the PNG file.</summary>
    private static async Task<int> Capture(AsyncServerStreamingCall<ScreenCaptureResponse> call, string file)
    {
        using (call)
        {
            var chunks = new SortedDictionary<int, ByteString>();
            ScreenCaptureResponse? first = null;
            await foreach (var part in call.ResponseStream.ReadAllAsync())
            {
                first ??= part;
                chunks[part.CurrentIndex] = part.CaptureData;
            }
            if (first is null) return Fail("no reply");
            Line("error_code", (ResponseErrorCodes)(first.ResponseHeader?.ErrorCode ?? 0));
            if (first.ResponseHeader?.HasError == true) return 1;
            var png = chunks.Values.SelectMany(c => c.ToByteArray()).ToArray();
            await File.WriteAllBytesAsync(file, png);
            Line("width", first.Width);
            Line("height", first.Height);
            Line("chunks", $"{chunks.Count}/{first.TotalCount}");
            Line("bytes", png.Length);
            Line("file", Path.GetFullPath(file));
            return 0;
        }
    }

    /// <summary>Listens to the meeting audio for the given seconds, then cancels, counting frames and bytes.</summary>
    private static async Task<int> Listen(Client client, RequestHeader header, int seconds)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        using var call = client.StreamMeetingAudio(
            new AudioStreamRequest { RequestHeader = header, ClientId = header.ClientDevice.DeviceId }, cancellationToken: cts.Token);
        long frames = 0, bytes = 0;
        AudioFrame? last = null;
        try
        {
            await foreach (var frame in call.ResponseStream.ReadAllAsync())
            {
                frames++;
                bytes += frame.Pcm.Length;
                last = frame;
            }
        }
        catch (Exception e) when (cts.IsCancellationRequested && e is RpcException { StatusCode: StatusCode.Cancelled } or OperationCanceledException)
        {
        }
        Line("frames", frames);
        Line("bytes", bytes);
        Line("sample_rate", last?.SampleRate ?? 0);
        Line("channels", last?.Channels ?? 0);
        return 0;
    }

    private static void Line(string name, object? value) =>
        Console.WriteLine($"{name}: {(value is bool b ? (b ? "true" : "false") : value)}");

    private static int Fail(string? message)
    {
        if (message is not null) Console.Error.WriteLine(message);
        Console.Error.WriteLine(Usage);
        return 2;
    }
}
