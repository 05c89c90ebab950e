/*
 * One test per phone-facing job: the generated client calls the real server over TLS and checks
 * what shows the job works.
 */
using Avalonia.Headless.XUnit;
using Grpc.Core;
using Grpc.Net.Client;
using MeetingControl.Helpers;
using MeetingControl.Notes;
using MeetingControlProto;
using MeetingControlServer.Avalonia.Platforms.macOS;
using MeetingControlServer.Avalonia.Services;
using Xunit;

namespace MeetingControl.Tests;

/// <summary>
/// The fixture is shared by every test in the PhoneServer collection, so paired phones, presence
/// events and the caption bar carry over between tests. Each test therefore pairs under a name of
/// its own, and event checks such as "+Dee" can only match that test's phone.
/// </summary>
[Collection(nameof(PhoneServer))]
public class PhoneJobsTests(PhoneServer fixture)
{
    /// <summary>
    /// All tests talk to this one running server; only the headless and restart tests build a
    /// second one.
    /// </summary>
    readonly RunningServer _host = fixture.Server;
    MeetingControlService.MeetingControlServiceClient Client => _host.Client;

    /// <summary>
    /// Reads a capture stream to its end and joins the parts into one byte array, returning the
    /// first part as well, because it carries the total count and the image size. The parts must
    /// arrive with CurrentIndex running 0 to TotalCount-1 in order: with TotalCount 3 the indices
    /// must be exactly 0, 1, 2, and a fourth part or a missing one fails. An empty stream fails at
    /// parts[0].
    /// </summary>
    static async Task<(byte[] Png, ScreenCaptureResponse First)> Capture(AsyncServerStreamingCall<ScreenCaptureResponse> call)
    {
        // Disposing the call releases the stream once every part has been read.
        using (call)
        {
            var parts = await call.ResponseStream.ReadAllAsync().ToListAsync();
            Assert.False(parts[0].ResponseHeader.HasError);
            Assert.Equal(Enumerable.Range(0, parts[0].TotalCount), parts.Select(p => p.CurrentIndex));
            return (parts.SelectMany(p => p.CaptureData).ToArray(), parts[0]);
        }
    }

    [Fact]
    public async Task TheHeadlessServerRefusesPairingWithNoOneToAsk()
    {
        // As Program.RunHeadlessServer makes it: its own paired file, no prompt, no caption bar.
        using var headless = new RunningServer(new GrpcServerManager(Guid.NewGuid().ToString(), "Headless Mac",
            Path.Combine(fixture.Root, "headless-paired.json")) { EnableCaptionBar = false });
        // No PairingPrompt is set on this server, so it has no way to approve a request, and
        // pairing must come back refused.
        var reply = await headless.PairAsync(new TestPhone("Pat"));
        Assert.Equal(PairStatus.PairingRefused, reply.Status);
        Assert.False(reply.ResponseHeader.SupportsCaptionBar);
    }

    [Fact]
    public async Task PairingGivesASecretOnlyWhenAllowedWithTheCurrentToken()
    {
        var allowed = new TestPhone("Ann");
        var reply = await _host.PairAsync(allowed);
        Assert.Equal(PairStatus.PairingSucceeded, reply.Status);
        // The phone has to keep the secret it was given, because Status builds the request header
        // from it.
        allowed.Secret = reply.DeviceSecret;
        Assert.False((await Client.ConnectAsync(_host.Status(allowed))).ResponseHeader.HasError);

        // Two refusals: one phone sends no token and the other sends "wrong".
        foreach (var (phone, token) in new[] { (new TestPhone("Denied Bo"), (string?)null), (new TestPhone("Cy"), "wrong") })
        {
            var refused = await _host.PairAsync(phone, token);
            Assert.Equal(PairStatus.PairingRefused, refused.Status);
            Assert.Equal((uint)ResponseErrorCodes.PairingRefused, refused.ResponseHeader.ErrorCode);
            // A refused phone must get an empty secret as well as the error, so it can never
            // authenticate later.
            Assert.Empty(refused.DeviceSecret);
        }
    }

    [Fact]
    public async Task ConnectGivesTheFullStatusAndPresenceFollowsThePhone()
    {
        var phone = await _host.PairedAsync("Dee");
        var status = await Client.ConnectAsync(_host.Status(phone));
        var header = status.ResponseHeader;
        Assert.False(header.HasError);
        Assert.Equal(_host.Server.DeviceId, header.ServerDevice.DeviceId);
        // The fixture's host reports a microphone, a speaker and the premium build, so this
        // connect must show all three.
        Assert.True(status.HasMicrophone && status.HasSpeaker && header.IsPremiumBuildEnabled);
        Assert.True(header.SupportsCaptionBar && header.SupportsMeetingAudio && header.SupportsMeetingNotes);
        // Connecting records "+Dee" in the fixture's events, and disconnecting records "-Dee", so
        // the two asserts follow presence from start to end.
        Assert.Contains("+Dee", fixture.Events);

        Assert.False((await Client.PingAsync(_host.Status(phone))).ResponseHeader.HasError);
        Assert.False((await Client.DisconnectAsync(_host.Status(phone))).ResponseHeader.HasError);
        Assert.Contains("-Dee", fixture.Events);
    }

    [Fact]
    public async Task RequestsNotFromAPairedPhoneForThisHostAreRefused()
    {
        var phone = await _host.PairedAsync("Eve");
        // Builds a valid connect request and lets the caller change one header field, then returns
        // the error code, so each line below tests one rule on its own.
        async Task<ResponseErrorCodes> Connect(Action<RequestHeader> change)
        {
            var request = _host.Status(phone);
            change(request.RequestHeader);
            return (ResponseErrorCodes)(await Client.ConnectAsync(request)).ResponseHeader.ErrorCode;
        }
        Assert.Equal(ResponseErrorCodes.ResponseNoError, await Connect(_ => { }));
        // A new TestPhone called Eve has a device the host never paired, so a matching name is not
        // enough to pass.
        Assert.Equal(ResponseErrorCodes.AuthenticationFailed, await Connect(h => h.ClientDevice = new TestPhone("Eve").Device));
        Assert.Equal(ResponseErrorCodes.AuthenticationFailed, await Connect(h => h.DeviceSecret = "wrong"));
        // A correct secret sent to a different server id is refused as not addressed to this host.
        Assert.Equal(ResponseErrorCodes.NotAddressedToThisDevice, await Connect(h => h.ServerDeviceId = "another-mac"));
        Assert.Equal(ResponseErrorCodes.IncompatibleMessageVersions, await Connect(h => h.MessageFormatMajorVersion = 2));

        // A stream has no reply header: it ends with Unauthenticated.
        using var stream = Client.StreamMeetingAudio(new AudioStreamRequest { RequestHeader = _host.Header(new TestPhone("Fay")) });
        Assert.Equal(StatusCode.Unauthenticated, (await Assert.ThrowsAsync<RpcException>(() => stream.ResponseStream.MoveNext())).StatusCode);

        // No plaintext way in.
        using var plain = GrpcChannel.ForAddress($"http://localhost:{_host.Server.TlsPort}");
        // Plain HTTP to the TLS port cannot complete a call, so the ping throws instead of
        // returning a reply header.
        await Assert.ThrowsAsync<RpcException>(async () =>
            await new MeetingControlService.MeetingControlServiceClient(plain).PingAsync(_host.Status(phone)));
    }

    [Fact]
    public async Task MuteAndVolumeAreReadBack()
    {
        var phone = await _host.PairedAsync("Gus");
        var header = _host.Header(phone);
        // Every reply carries the full audio state, so each setting can be read back from the call
        // that changed it.
        Assert.True((await Client.MuteMicrophoneAsync(new MicrophoneMuteRequest { RequestHeader = header, ShouldMute = true })).IsMicrophoneDeviceMuted);
        Assert.True((await Client.MuteSpeakerAsync(new SpeakerMuteRequest { RequestHeader = header, ShouldMute = true })).IsSpeakerDeviceMuted);
        Assert.Equal(30, (await Client.SetSpeakerVolumeAsync(new SpeakerVolumeRequest { RequestHeader = header, RequestedSpeakerVolume = 30 })).SpeakeVolume);

        var status = await Client.MuteMicrophoneAsync(new MicrophoneMuteRequest { RequestHeader = header, ShouldMute = false });
        // Unmuting the microphone must leave the speaker muted and the volume at 30, which shows
        // the earlier changes were kept rather than reset.
        Assert.Equal((false, true, 30), (status.IsMicrophoneDeviceMuted, status.IsSpeakerDeviceMuted, status.SpeakeVolume));
    }

    [Fact]
    public async Task TheWebcamSwitchAnswersWithTheStatus()
    {
        var phone = await _host.PairedAsync("Hal");
        var status = await Client.SwitchWebCamAsync(new WebCamSwitchRequest { RequestHeader = _host.Header(phone), ShouldTurnOff = true });
        Assert.False(status.ResponseHeader.HasError);
        // The expected value comes from the host's real webcam check, so the test passes whether
        // or not the machine has a camera.
        Assert.Equal(MacWebcamControl.HasWebcam(), status.HasWebcam);
    }

    [Fact]
    public async Task AScreenshotArrivesAsAPngOfTheToldSizeAndACopyIsSaved()
    {
        var phone = await _host.PairedAsync("Ivy");
        var (png, first) = await Capture(Client.CaptureScreen(_host.Status(phone)));
        // The width and height are read from the PNG data itself, so the image must really be 800
        // by 600. The first part must report the same size, and a byte-identical copy must exist
        // among the saved screenshots.
        Assert.True(PngSize.TryRead(png, out var width, out var height));
        Assert.Equal((800, 600), (width, height));
        Assert.Equal((width, height), (first.Width, first.Height));
        Assert.Contains(Directory.GetFiles(fixture.Screenshots, "Screenshot-*.png"), f => File.ReadAllBytes(f).SequenceEqual(png));
    }

    [AvaloniaFact] // the clip is read on the app's UI thread, which runs only in these tests
    public async Task AClipWithNoSelectionWindowIsTheFullScreen()
    {
        var phone = await _host.PairedAsync("Jay");
        var (png, first) = await Capture(Client.CaptureClippedScreen(_host.Status(phone)));
        Assert.True(PngSize.TryRead(png, out var width, out var height));
        // Without a selection window the clip falls back to the whole 800 by 600 screen, both in
        // the PNG and in the sizes the first part reports.
        Assert.Equal((800, 600, 800, 600), (width, height, first.Width, first.Height));
    }

    [Fact]
    public async Task ARecordingIsWrittenStoppedByItsLimitAndAnnounced()
    {
        var phone = await _host.PairedAsync("Kim");
        // A one-second duration makes the recording stop by itself, without a stop call.
        var reply = await Client.StartRecordingAsync(new StartRecordingRequest
        {
            RequestHeader = _host.Header(phone),
            EnableSpeakerCapture = true,
            RecordingFileNamePrefix = "Standup",
            EnableDuration = true,
            DurationInSeconds = 1,
        });
        Assert.True(reply.ResponseHeader.IsRecordingAudio);

        // WaitFor polls until the stop event appears, because the limit ends the recording after
        // the reply has already returned.
        PhoneServer.WaitFor(() => fixture.Events.Contains("Audio recording: Kim stopped recording audio."));
        Assert.False(fixture.Recorder.IsRecording);
        // The wildcard matches the timestamp after the prefix, and Single requires exactly one
        // Standup file.
        Assert.Single(Directory.GetFiles(fixture.Recordings, "Standup-*.m4a"));
        // Only the presence of the start and running events is checked, not their order.
        Assert.Contains("Audio recording: Kim will start recording audio.", fixture.Events);
        Assert.Contains("Audio recording: Kim is recording audio.", fixture.Events);
    }

    [Fact]
    public async Task PremiumIsEnabled()
    {
        var phone = await _host.PairedAsync("Lou");
        var header = (await Client.EnablePremiumEditionAsync(_host.Status(phone))).ResponseHeader;
        Assert.False(header.HasError);
        Assert.True(header.IsPremiumBuildEnabled);
    }

    [Fact]
    public async Task TheHighlighterFlagsFollowEnableAndDisable()
    {
        var phone = await _host.PairedAsync("Mo");
        var on = (await Client.EnableScreenHighlighterAsync(new EnableHighlighterRequest
        {
            RequestHeader = _host.Header(phone), Mode = HighlighterMode.Spotlight, Color = "#00FF7F", Opacity = 40,
        })).ResponseHeader;
        // The enable reply must report the highlighter active and in the requested Spotlight mode.
        Assert.Equal((false, true, HighlighterMode.Spotlight), (on.HasError, on.IsHighlighterActive, on.HighlighterMode));
        Assert.False((await Client.DisableScreenHighlighterAsync(_host.Status(phone))).ResponseHeader.IsHighlighterActive);
    }

    [Fact]
    public async Task TheCaptionBarShowsOnePhoneAtATime()
    {
        // Both phones are paired before either sends, so the bar is free when the first one sends
        // captions.
        var (first, second) = (await _host.PairedAsync("Ned"), await _host.PairedAsync("Ola"));
        async Task<ResponseHeader> Send(TestPhone phone)
        {
            var request = new CaptionsDisplayRequest { RequestHeader = _host.Header(phone) };
            request.Lines.Add(new CaptionLine { Speaker = "Ann", Text = "Hello", IsFinal = true });
            return (await Client.UpdateCaptionsAsync(request)).ResponseHeader;
        }
        // The first phone to send takes the bar, and the second phone is then told that another
        // device holds it.
        Assert.False((await Send(first)).CaptionBarShowsAnotherDevice);
        Assert.True((await Send(second)).CaptionBarShowsAnotherDevice);

        // The tray item hides and shows the bar.
        GrpcServerManager.CaptionBar!.HideByUser();
        // CaptionBar is static, so hiding it by hand shows up in the next reply to any phone.
        Assert.True((await Send(first)).CaptionBarHiddenByUser);
        // The bar is shown again before the last check, which expects the hidden flag to be false.
        GrpcServerManager.CaptionBar.ShowByUser();

        // Disconnecting frees the bar.
        await Client.DisconnectAsync(_host.Status(first));
        var header = await Send(second);
        Assert.Equal((false, false), (header.CaptionBarShowsAnotherDevice, header.CaptionBarHiddenByUser));
        // The second phone also disconnects, so later tests in the shared fixture find the bar
        // free.
        await Client.DisconnectAsync(_host.Status(second));
    }

    [Fact]
    public async Task ANoteIsStoredEncryptedOnceAndListed()
    {
        var phone = await _host.PairedAsync("Pia");
        // A fresh id is used on every run, so the first save is new and the second save with the
        // same id is reported as already received.
        var note = new MeetingNoteRequest { RequestHeader = _host.Header(phone), NoteId = Guid.NewGuid().ToString("N"), Title = "Budget review" };
        Assert.False((await Client.SaveMeetingNoteAsync(note)).ResponseHeader.HasError);
        Assert.Equal((uint)ResponseErrorCodes.NotesAlreadyReceived, (await Client.SaveMeetingNoteAsync(note)).ResponseHeader.ErrorCode);

        // The library lists the note under the name of the phone that sent it.
        Assert.Contains(GrpcServerManager.Notes.AllNotes(), n => (n.Id, n.Title, n.DeviceName) == (note.NoteId, "Budget review", "Pia"));
        var files = Directory.GetFiles(NotesLibrary.DefaultFolder());
        Assert.NotEmpty(files);
        // No file in the notes folder holds the plain title text, which shows that the note was
        // written encrypted.
        Assert.DoesNotContain(files, f => File.ReadAllText(f).Contains("Budget"));
    }

    [Fact]
    public async Task MeetingAudioReachesTheListenerUntilItsPhoneIsRevoked()
    {
        var phone = await _host.PairedAsync("Quy");
        // The deadline stops the test after twenty seconds if the stream never ends.
        using var call = Client.StreamMeetingAudio(new AudioStreamRequest { RequestHeader = _host.Header(phone), ClientId = phone.Device.DeviceId },
            deadline: DateTime.UtcNow.AddSeconds(20));
        // Three chunks must arrive in a row, and the last must carry PCM data.
        for (var i = 0; i < 3; i++)
            Assert.True(await call.ResponseStream.MoveNext());
        Assert.NotEmpty(call.ResponseStream.Current.Pcm);
        Assert.Contains("Meeting audio: Quy is listening to the meeting audio.", fixture.Events);

        Assert.True(_host.Server.Pairing.Revoke(phone.Device.DeviceId));
        // Reads until the server closes the stream, which revoking the phone must cause.
        while (await call.ResponseStream.MoveNext()) { }
        PhoneServer.WaitFor(() => fixture.Events.Contains("Meeting audio: Quy stopped listening to the meeting audio."));
        // After it is revoked, the phone's old secret no longer authenticates even a ping.
        Assert.Equal((uint)ResponseErrorCodes.AuthenticationFailed, (await Client.PingAsync(_host.Status(phone))).ResponseHeader.ErrorCode);
    }

    [Fact]
    public void TheHostIsAdvertisedWithItsIdAndPorts()
    {
        var server = _host.Server;
        // The advertised service must use the device name and the TLS port. Its TXT record must
        // carry the device id, the base port and the TLS port.
        Assert.Contains($"[NSNetService] publish \"{server.DeviceName}\" _meetingcontrol._tcp.local. port {server.TlsPort} " +
            $"txt id={server.DeviceId} port={_host.BasePort} tlsPort={server.TlsPort}", Jobs.DesktopHost.Printed.ToString());
    }

    [Fact]
    public async Task TheIdentityIsKeptAcrossARestartAndResetOnDemand()
    {
        // A second server with a new device id presents the same certificate fingerprint, which
        // shows that the certificate is kept and reused.
        using var again = new RunningServer(new GrpcServerManager(Guid.NewGuid().ToString(), "Test Mac",
            Path.Combine(fixture.Root, "again-paired.json")) { PairingPrompt = PhoneServer.Approve });
        Assert.Equal(_host.Server.CertificateFingerprint, again.Server.CertificateFingerprint);
        // The key file is kept under the password in the Keychain, not the fixed one.
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() =>
            System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(GrpcServerManager.CertificatePath, "meetingcontrol-local"));
        var phone = await again.PairedAsync("Rae");

        Assert.True(again.Server.ResetIdentity(again.BasePort));
        // Reconnect is called after the reset so that the client talks to the server under its new
        // identity before the checks that follow.
        again.Reconnect();
        Assert.NotEqual(_host.Server.CertificateFingerprint, again.Server.CertificateFingerprint);
        // The reset also clears every paired device, so Rae's secret fails with
        // AuthenticationFailed.
        Assert.Empty(again.Server.Pairing.Store.Devices);
        Assert.Equal((uint)ResponseErrorCodes.AuthenticationFailed, (await again.Client.PingAsync(again.Status(phone))).ResponseHeader.ErrorCode);
    }
}
