/*
 * Serves the phone's gRPC requests on a Mac by passing each one to injected services for audio,
 * screen capture, clip selection, recording, highlighter, captions, notes and meeting audio, then
 * answering with a freshly built status header. Every RPC except Pair first runs IsAuthorized,
 * which applies CheckAddressing and then the pairing authority's check; Pair applies only
 * CheckAddressing plus its own checks and returns the device secret used by later requests. Status
 * headers are rebuilt for each reply from the live state of the recorder, highlighter, caption bar
 * and notes library, so a reply always reflects the state after the requested change. Screenshots
 * go back as a stream of chunks that share one size and total count, and a copy may also be
 * written to a folder chosen elsewhere. Recordings tie the engine, the shared time limit and the
 * host's notices together so that a stop from any source reaches the host.
 */
using Google.Protobuf.WellKnownTypes;
using MeetingControlProto;
using MeetingControl;
using MeetingControl.Captions;
using MeetingControl.Helpers;
using System.Text.RegularExpressions;
using MeetingControl.Notes;
using Grpc.Core;
using MeetingControlServer.Avalonia.Platforms.macOS;
using MeetingControl.Audio;
using MeetingControl.Security;

namespace MeetingControlServer.Avalonia.Services;

public partial class MacMeetingControlService : MeetingControlService.MeetingControlServiceBase
{
    private readonly IAudioControl                            _audio;
    private readonly IWebcamInfo                              _webcam;
    private readonly IScreenCapture                           _screenCapture;
    private readonly IScreenRecorderAccessor                  _recorder;
    private readonly IHighlighter                             _highlighter;
    private readonly IClipSelection                           _clipSelection;
    /// <summary>
    /// Optional host identity; when it is null, addressing is not checked against a device id and
    /// host notifications are skipped.
    /// </summary>
    private readonly IHostIdentity?                           _host;
    private readonly MeetingAudioHub?                         _meetingAudio;
    private readonly CaptionBarController?                    _captionBar;
    private readonly NotesLibrary?                            _notes;
    /// <summary>
    /// Decides whether a request's header comes from a paired phone and carries out new pairings;
    /// every RPC but Pair depends on it.
    /// </summary>
    private readonly PairingAuthority                         _pairing;
    /// <summary>
    /// Reports whether a call arrived over an encrypted channel; Pair refuses to hand out a device
    /// secret otherwise.
    /// </summary>
    private readonly IRequestTransport                        _transport;

    /// <summary>
    /// Static, so one folder setting is shared by every service instance; a null provider, or one
    /// that returns null or an empty string, turns off saving copies of screenshots.
    /// </summary>
    public static Func<string?>? ScreenshotFolderProvider { get; set; }

    /// <summary>Enforces the phone's recording-length choice. Shared so the phone's
    /// clock and the one recording process can never disagree about how long a
    /// recording runs.</summary>
    internal RecordingTimeLimit RecordingLimit { get; set; } = RecordingTimeLimit.Shared;

    public const MessageFormatMajorVersions CurrentMessageFormatMajorVersion = MessageFormatMajorVersions.V1;
    public const MessageFormatMinorVersions CurrentMessageFormatMinorVersion = MessageFormatMinorVersions.V1;

    /// <summary>
    /// Only the pairing authority and the transport are checked for null here; the optional
    /// services default to null, and each RPC that uses one reports "not available" or advertises
    /// no support when it is missing.
    /// </summary>
    public MacMeetingControlService(
        IAudioControl audio,
        IWebcamInfo webcam,
        IScreenCapture screenCapture,
        IScreenRecorderAccessor recorder,
        IHighlighter highlighter,
        IClipSelection clipSelection,
        PairingAuthority pairing,
        IRequestTransport transport,
        IHostIdentity? host = null,
        MeetingAudioHub? meetingAudio = null,
        CaptionBarController? captionBar = null,
        NotesLibrary? notes = null)
    {
        _notes         = notes;
        // Fails at construction rather than on the first request, since every authorization goes
        // through these two objects.
        _pairing       = pairing   ?? throw new ArgumentNullException(nameof(pairing));
        _transport     = transport ?? throw new ArgumentNullException(nameof(transport));
        _audio         = audio;
        _webcam        = webcam;
        _screenCapture = screenCapture;
        _recorder      = recorder;
        _highlighter   = highlighter;
        _clipSelection = clipSelection;
        _host          = host;
        _meetingAudio  = meetingAudio;
        _captionBar    = captionBar;
    }

    private DeviceProfile GetServerDeviceInfo()
    {
        // With no host identity a new random GUID is made on each call, so the server id then
        // differs between replies; with an identity the stored id and name are reused.
        return new DeviceProfile
        {
            DeviceId   = _host?.DeviceId   ?? Guid.NewGuid().ToString(),
            DeviceName = _host?.DeviceName ?? Environment.MachineName,
            DeviceType = "macOS"
        };
    }

    /// <summary>
    /// Builds the header attached to every reply, reading recorder, highlighter, caption bar and
    /// notes state at the moment of the call, so it must be called after any change the reply
    /// should show.
    /// </summary>
    private ResponseHeader CreateResponseHeader(bool hasError = false, ResponseErrorCodes errorCode = ResponseErrorCodes.ResponseNoError)
    {
        var serverDevice = GetServerDeviceInfo();
        var timestamp    = Timestamp.FromDateTime(DateTime.UtcNow);

        // RecordingElapsedSeconds casts the elapsed seconds to uint, which drops the fraction, so
        // 83.9 seconds is reported as 83; with no recorder instance both recording flags are false
        // and the elapsed value is 0.
        return new ResponseHeader
        {
            MessageFormatMajorVersion = (uint)MessageFormatMajorVersions.V1,
            MessageFormatMinorVersion = (uint)MessageFormatMinorVersions.V1,
            ServerDevice              = serverDevice,
            Timestamp                 = timestamp,
            HasError                  = hasError,
            ErrorCode                 = (uint)errorCode,
            IsRecordingAudio          = _recorder.Current?.IsRecordingAudio    ?? false,
            IsRecordingVideo          = _recorder.Current?.IsRecordingVideo    ?? false,
            IsPremiumBuildEnabled     = true,  // Mac host is always premium
            IsHighlighterActive       = _highlighter.IsActive,
            HighlighterMode           = _highlighter.IsSpotlight
                                            ? HighlighterMode.Spotlight
                                            : HighlighterMode.Standard,
            SupportsMeetingAudio      = _meetingAudio != null,
            SupportsCaptionBar        = _captionBar != null,
            CaptionBarHiddenFromCapture = _captionBar?.HiddenFromCapture ?? false,
            CaptionBarHiddenByUser      = _captionBar?.HiddenByUser ?? false,
            SupportsMeetingNotes        = _notes != null,
            HonorsRecordingLength       = true,
            RecordingElapsedSeconds     = (uint)(_recorder.Current?.RecordingElapsed.TotalSeconds ?? 0),
        };
    }

    /// <summary>
    /// Queries the audio and webcam services at reply time; the input-mute state is read twice,
    /// once for the device flag and once for the app result, which always reports no app and a
    /// webcam that is off.
    /// </summary>
    private FullStatusResponse CreateFullStatusResponse(bool hasError = false, ResponseErrorCodes errorCode = ResponseErrorCodes.ResponseNoError)
    {
        return new FullStatusResponse
        {
            ResponseHeader           = CreateResponseHeader(hasError, errorCode),
            HasMicrophone            = _audio.HasMicrophone(),
            HasSpeaker               = _audio.HasSpeaker(),
            HasWebcam                = _webcam.HasWebcam(),
            IsMicrophoneDeviceMuted  = _audio.IsInputMuted(),
            IsSpeakerDeviceMuted     = _audio.IsOutputMuted(),
            SpeakeVolume             = _audio.GetOutputVolume(),
            HasPrimaryApp            = false,  // Don't support app-specific controls yet
            PrimaryAppResult         = new StatusResponseAppResult
            {
                AppName              = "",
                IsMicrophoneSupported = false,
                IsMicrophoneMuted     = _audio.IsInputMuted(),
                IsWebcamSupported     = false,
                IsWebcamOff           = true,
            }
        };
    }

    /// <summary>
    /// Returns the smaller speaker-only status used by the speaker mute and volume RPCs.
    /// </summary>
    private SpeakerStatusResponse CreateSpeakerStatusResponse(bool hasError = false, ResponseErrorCodes errorCode = ResponseErrorCodes.ResponseNoError)
    {
        return new SpeakerStatusResponse
        {
            ResponseHeader          = CreateResponseHeader(hasError, errorCode),
            HasSpeaker              = _audio.HasSpeaker(),
            IsSpeakerDeviceMuted    = _audio.IsOutputMuted(),
            SpeakeVolume            = _audio.GetOutputVolume()
        };
    }

    // MARK: - Authorization

    /// <summary>
    /// The gate in front of every RPC but Pair. A request is
    /// rejected when its header cannot be trusted to be addressed to this Mac
    /// or to come from a phone it paired with.
    /// </summary>
    internal bool IsAuthorized(RequestHeader? header, out ResponseErrorCodes error)
    {
        // Addressing is checked first; the pairing check runs only when addressing passed, so a
        // badly addressed request gets the addressing error rather than AuthenticationFailed.
        error = CheckAddressing(header);
        // Any header that passes addressing but not the pairing authority is reported as
        // AuthenticationFailed, whatever the pairing authority's own reason.
        if (error == ResponseErrorCodes.ResponseNoError && !_pairing.IsAuthorized(header))
            error = ResponseErrorCodes.AuthenticationFailed;

        // Only the error code is logged, never header contents.
        if (error != ResponseErrorCodes.ResponseNoError)
            Console.WriteLine($"[MacMeetingControlService] Rejected request: {error}");
        return error == ResponseErrorCodes.ResponseNoError;
    }

    /// <summary>Version and addressing checks, which apply to Pair as well as to
    /// the rest: a request that is badly addressed is refused before its secret
    /// is even considered.</summary>
    private ResponseErrorCodes CheckAddressing(RequestHeader? header)
    {
        // A missing header is treated as a parse problem; later checks can then dereference the
        // header freely.
        if (header == null) return ResponseErrorCodes.RequestParsingProblem;
        // Only the major version must match V1; the minor version is not compared, so a V1.x
        // client of any minor version passes.
        if (header.MessageFormatMajorVersion != (uint)MessageFormatMajorVersions.V1)
            return ResponseErrorCodes.IncompatibleMessageVersions;
        // The server id must match exactly under ordinal comparison, so case differences fail;
        // this test applies only when a host identity was supplied.
        if (_host != null &&
            !string.Equals(header.ServerDeviceId, _host.DeviceId, StringComparison.Ordinal))
            return ResponseErrorCodes.NotAddressedToThisDevice;

        return ResponseErrorCodes.ResponseNoError;
    }

    public override async Task StreamMeetingAudio(AudioStreamRequest request,
        IServerStreamWriter<AudioFrame> responseStream, ServerCallContext context)
    {
        // A streaming call has no single reply in which to carry an error header, so refusal is
        // raised as an RPC status of Unauthenticated with the error code's name as detail.
        if (!IsAuthorized(request.RequestHeader, out var error))
            throw new RpcException(new Status(StatusCode.Unauthenticated, error.ToString()));

        // The hub writes frames until it finishes or the client cancels through the call's token;
        // the returned counts are used only for logging.
        var stats = await _meetingAudio!.ServeViaGrpcAsync(request, responseStream, context.CancellationToken);
        Console.WriteLine($"[MacMeetingControlService] Meeting audio stream ended at \"{request.ClientId}\" (frames={stats.FramesSent}, bytes={stats.BytesSent})");
    }

    /// <summary>
    /// Hands the caption update to the caption bar under the sending phone's device id and tells
    /// the phone whether its captions are the ones on screen.
    /// </summary>
    public override Task<StatusResponse> UpdateCaptions(CaptionsDisplayRequest request,
        ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<StatusResponse>(error));

        if (_captionBar == null)
            return Task.FromResult(new StatusResponse { ResponseHeader = CreateResponseHeader(true, ResponseErrorCodes.CaptionBarNotAvailable) });

        // A phone without a device id is keyed under an empty string, so all such phones share one
        // caption slot.
        var deviceId = request.RequestHeader.ClientDevice?.DeviceId ?? string.Empty;
        // Update returns true when this device's captions are the ones now shown.
        var shown    = _captionBar.Update(deviceId, request);

        // Built after Update so the general caption-bar flags describe the state after this
        // update.
        var header = CreateResponseHeader();
        // These two fields override the shared values from CreateResponseHeader with values
        // specific to this device: shown false means the bar is showing another phone.
        header.CaptionBarShowsAnotherDevice = !shown;
        header.CaptionBarHiddenByUser       = _captionBar.HiddenByUserFor(deviceId);

        return Task.FromResult(new StatusResponse { ResponseHeader = header });
    }

    /// <summary>
    /// Stores a note from the phone; the notes library decides duplicates and storage failures, and
    /// each outcome maps to an error code.
    /// </summary>
    public override Task<StatusResponse> SaveMeetingNote(MeetingNoteRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<StatusResponse>(error));

        if (_notes == null)
            return Task.FromResult(new StatusResponse { ResponseHeader = CreateResponseHeader(true, ResponseErrorCodes.NotesNotAvailable) });

        bool saved;
        try
        {
            // Receive returns false when it does not save the note, which is reported to the phone
            // as NotesAlreadyReceived.
            saved = _notes.Receive(request, request.RequestHeader.ClientDevice?.DeviceName);
        }
        catch (NotesStorageException)
        {
            // A storage failure is reported with the same code as a missing notes library, so the
            // phone cannot tell the two apart.
            return Task.FromResult(new StatusResponse { ResponseHeader = CreateResponseHeader(true, ResponseErrorCodes.NotesNotAvailable) });
        }

        var header = saved
            ? CreateResponseHeader()
            : CreateResponseHeader(true, ResponseErrorCodes.NotesAlreadyReceived);
        return Task.FromResult(new StatusResponse { ResponseHeader = header });
    }

    // MARK: - Handshake

    public override async Task<PairResponse> Pair(PairRequest request, ServerCallContext context)
    {
        // Pair cannot use IsAuthorized, since a phone that is not yet paired would always fail the
        // pairing check.
        var header = request.RequestHeader;
        var error  = CheckAddressing(header);
        // The client's device id is required because the pairing is recorded against it; a missing
        // or empty id is a parse problem.
        if (error == ResponseErrorCodes.ResponseNoError && string.IsNullOrEmpty(header.ClientDevice?.DeviceId))
            error = ResponseErrorCodes.RequestParsingProblem;
        // An unencrypted channel is refused with NotAddressedToThisDevice before any pairing
        // prompt begins, so the device secret is never sent in the clear.
        if (error == ResponseErrorCodes.ResponseNoError && !_transport.IsEncrypted(context))
            error = ResponseErrorCodes.NotAddressedToThisDevice;

        if (error != ResponseErrorCodes.ResponseNoError)
        {
            Console.WriteLine($"[MacMeetingControlService] Rejected pairing: {error}");
            return Reject<PairResponse>(error);
        }

        var device = header.ClientDevice!;
        Console.WriteLine($"[MacMeetingControlService] Pairing request from {device.DeviceName} ({context.Peer})");

        // Awaited, so the RPC stays open for as long as the pairing authority takes to decide.
        var outcome = await _pairing.PairAsync(device, request.PairingToken);
        Console.WriteLine($"[MacMeetingControlService] Pairing {outcome.Status} for {device.DeviceName}");

        // Any non-success status other than PairingRefused is mapped to PairingTimedOut.
        if (outcome.Status != PairStatus.PairingSucceeded)
        {
            // A refused or timed-out pairing is reported both by its status
            // and by the matching error code.
            var refusal = outcome.Status == PairStatus.PairingRefused
                ? ResponseErrorCodes.PairingRefused
                : ResponseErrorCodes.PairingTimedOut;
            var rejected = Reject<PairResponse>(refusal);
            // The rejection response keeps the actual status alongside the error code, and it
            // carries no device secret.
            rejected.Status = outcome.Status;
            return rejected;
        }

        // The device secret appears only in this success reply; the phone must present it on later
        // requests for IsAuthorized to pass.
        return new PairResponse
        {
            ResponseHeader = CreateResponseHeader(),
            Status         = PairStatus.PairingSucceeded,
            DeviceSecret   = outcome.DeviceSecret
        };
    }

    /// <summary>
    /// Authorizes, records the phone with the host and returns the full device status as the
    /// phone's starting view.
    /// </summary>
    public override Task<FullStatusResponse> Connect(StatusRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<FullStatusResponse>(error));

        Console.WriteLine($"[MacMeetingControlService] Connect request received from {context.Peer}");

        var clientDevice = request.RequestHeader?.ClientDevice;
        var deviceName   = clientDevice?.DeviceName ?? "Unknown";
        // A phone that sends no device type is logged as "iOS"; the value is used only in the log
        // line.
        var deviceType   = clientDevice?.DeviceType ?? "iOS";

        Console.WriteLine($"[MacMeetingControlService] Client connecting: {deviceName} (type: {deviceType})");

        // The host is told only when the header names a client device and a host identity is
        // present.
        if (clientDevice != null)
            _host?.NotifyClientSeen(clientDevice);

        return Task.FromResult(CreateFullStatusResponse());
    }

    /// <summary>
    /// Serves as a keep-alive: it refreshes the host's record of the phone and returns a header
    /// plus the microphone mute state.
    /// </summary>
    public override Task<StatusResponse> Ping(StatusRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<StatusResponse>(error));

        Console.WriteLine($"[MacMeetingControlService] Ping request received from {context.Peer}");

        var clientDevice = request.RequestHeader?.ClientDevice;
        if (clientDevice != null) _host?.NotifyClientSeen(clientDevice);

        // Mirrors the app result from CreateFullStatusResponse: no app, microphone unsupported,
        // webcam unsupported and off.
        return Task.FromResult(new StatusResponse
        {
            ResponseHeader   = CreateResponseHeader(),
            HasPrimaryApp    = false,
            PrimaryAppResult = new StatusResponseAppResult
            {
                AppName               = "",
                IsMicrophoneSupported = false,
                IsMicrophoneMuted     = _audio.IsInputMuted(),
                IsWebcamSupported     = false,
                IsWebcamOff           = true,
            }
        });
    }

    /// <summary>
    /// Tells the host and the caption bar that the phone has gone; the phone gets a plain success
    /// header.
    /// </summary>
    public override Task<StatusResponse> Disconnect(StatusRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<StatusResponse>(error));

        Console.WriteLine($"[MacMeetingControlService] Disconnect request received from {context.Peer}");

        var clientDevice = request.RequestHeader?.ClientDevice;
        // Host and caption bar are told separately, so a phone without a device id still reaches
        // the host but not the caption bar.
        if (clientDevice != null) _host?.NotifyClientDisconnected(clientDevice);
        // Lets the caption bar drop this device's captions and slot.
        if (clientDevice?.DeviceId != null) _captionBar?.DeviceDisconnected(clientDevice.DeviceId);

        return Task.FromResult(new StatusResponse { ResponseHeader = CreateResponseHeader() });
    }

    // MARK: - Audio Control

    public override Task<FullStatusResponse> MuteMicrophone(MicrophoneMuteRequest request, ServerCallContext context)
    {
        // Each audio RPC below authorizes, applies the change, then reads the status back, so the
        // reply shows the device state that actually resulted.
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<FullStatusResponse>(error));

        Console.WriteLine($"[MacMeetingControlService] MuteMicrophone request: shouldMute={request.ShouldMute}");

        try
        {
            // An exception from the audio service becomes UnknownInternalError in the reply
            // instead of failing the RPC, and the status still reports the current device state.
            _audio.SetInputMuted(request.ShouldMute);
            return Task.FromResult(CreateFullStatusResponse());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacMeetingControlService] Error muting microphone: {ex.Message}");
            return Task.FromResult(CreateFullStatusResponse(true, ResponseErrorCodes.UnknownInternalError));
        }
    }

    /// <summary>
    /// Same pattern as the microphone, but the reply is the smaller speaker status.
    /// </summary>
    public override Task<SpeakerStatusResponse> MuteSpeaker(SpeakerMuteRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<SpeakerStatusResponse>(error));

        Console.WriteLine($"[MacMeetingControlService] MuteSpeaker request: shouldMute={request.ShouldMute}");

        try
        {
            _audio.SetOutputMuted(request.ShouldMute);
            return Task.FromResult(CreateSpeakerStatusResponse());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacMeetingControlService] Error muting speaker: {ex.Message}");
            return Task.FromResult(CreateSpeakerStatusResponse(true, ResponseErrorCodes.UnknownInternalError));
        }
    }

    public override Task<SpeakerStatusResponse> SetSpeakerVolume(SpeakerVolumeRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<SpeakerStatusResponse>(error));

        Console.WriteLine($"[MacMeetingControlService] SetSpeakerVolume request: volume={request.RequestedSpeakerVolume}");

        try
        {
            // The requested volume is passed as received; any range limits are left to the audio
            // service.
            _audio.SetOutputVolume(request.RequestedSpeakerVolume);
            return Task.FromResult(CreateSpeakerStatusResponse());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacMeetingControlService] Error setting volume: {ex.Message}");
            return Task.FromResult(CreateSpeakerStatusResponse(true, ResponseErrorCodes.UnknownInternalError));
        }
    }

    // MARK: - Webcam Control (optional - may not be supported)

    public override Task<FullStatusResponse> SwitchWebCam(WebCamSwitchRequest request, ServerCallContext context)
    {
        // Nothing is switched here; an authorized request always gets a success reply with the
        // current status, whatever ShouldTurnOff says.
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<FullStatusResponse>(error));

        Console.WriteLine($"[MacMeetingControlService] SwitchWebCam request: shouldTurnOff={request.ShouldTurnOff}");

        // Webcam switching not supported on macOS
        // Return success with the current status
        return Task.FromResult(CreateFullStatusResponse());
    }

    // MARK: - Screen Capture

    public override async Task CaptureScreen(StatusRequest request, IServerStreamWriter<ScreenCaptureResponse> responseStream, ServerCallContext context)
    {
        // A streaming RPC answers a refusal with one response holding the error, then ends the
        // stream.
        if (!IsAuthorized(request.RequestHeader, out var authError))
        {
            await responseStream.WriteAsync(Reject<ScreenCaptureResponse>(authError));
            return;
        }
        Console.WriteLine($"[MacMeetingControlService] CaptureScreen request received");

        try
        {
            // Capture screen image (PNG format)
            var imageData = await _screenCapture.CaptureScreenAsync();

            // A null or empty capture gets one error response whose size, count and index are all
            // zero, which lets the phone tell it apart from a real image.
            if (imageData == null || imageData.Length == 0)
            {
                Console.WriteLine("[MacMeetingControlService] No image data captured");
                var errorResponse = new ScreenCaptureResponse
                {
                    ResponseHeader = CreateResponseHeader(true, ResponseErrorCodes.UnknownInternalError),
                    Width = 0,
                    Height = 0,
                    TotalCount = 0,
                    CurrentIndex = 0,
                    CaptureData = Google.Protobuf.ByteString.Empty
                };
                await responseStream.WriteAsync(errorResponse);
                return;
            }

            // Get actual display dimensions from the PNG header
            int width, height;
            // The width and height are taken from the PNG header when it can be read; TryRead
            // fills both out values in either case, and the fallback below overwrites them when it
            // fails.
            if (PngSize.TryRead(imageData, out width, out height))
            {
                // Dimensions read successfully
            }
            else
            {
                // Fallback to query available screens
                var screens = await _screenCapture.GetAvailableScreensAsync();
                // Falls back to the first listed screen's size, and to 1920 by 1080 if no screen
                // is listed.
                var mainScreen = screens.FirstOrDefault();
                width = mainScreen?.Width ?? 1920;
                height = mainScreen?.Height ?? 1080;
            }

            // Saved before sending; SaveCopy catches only IO and access errors, and any other
            // exception from it reaches the catch below and replaces the image with an error
            // response.
            SaveCopy(imageData, imageData.Length);

            // Send as chunks to avoid gRPC message size limits
            var totalChunks = TransferChunks.Count(imageData.Length);

            // Splitting keeps each message under gRPC's size limit; all chunks carry the same
            // width, height and total count so the phone can put the image back together in index
            // order.
            Console.WriteLine($"[MacMeetingControlService] Sending {imageData.Length} bytes in {totalChunks} chunks");

            // Indices start at 0 and rise by one per chunk, so a three-chunk image is sent as 0,
            // 1, 2 with TotalCount 3.
            int chunkIndex = 0;
            foreach (var chunk in TransferChunks.Split(imageData, imageData.Length))
            {
                var chunkResponse = new ScreenCaptureResponse
                {
                    ResponseHeader = CreateResponseHeader(false, ResponseErrorCodes.ResponseNoError),
                    Width = width,
                    Height = height,
                    TotalCount = totalChunks,
                    CurrentIndex = chunkIndex++,
                    CaptureData = chunk
                };
                await responseStream.WriteAsync(chunkResponse);
            }

            Console.WriteLine("[MacMeetingControlService] Screen capture complete");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacMeetingControlService] Error capturing screen: {ex.Message}");

            // If a failure happens after some chunks were written, this error response follows
            // them on the same stream.
            var errorResponse = new ScreenCaptureResponse
            {
                ResponseHeader = CreateResponseHeader(true, ResponseErrorCodes.UnknownInternalError),
                Width = 0,
                Height = 0,
                TotalCount = 0,
                CurrentIndex = 0,
                CaptureData = Google.Protobuf.ByteString.Empty
            };
            await responseStream.WriteAsync(errorResponse);
        }
    }

    /// <summary>
    /// Drop a copy of a capture into the user-chosen save folder, when one
    /// has been set. Best effort by design: a failed copy must not keep the
    /// image away from the phone that asked for it.
    /// </summary>
    private static void SaveCopy(byte[] png, int length)
    {
        // Runs on the request path, so failures are logged and swallowed instead of being turned
        // into an error reply.
        try
        {
            // The provider is asked again on every capture, so a change of folder takes effect on
            // the next screenshot.
            var folder = ScreenshotFolderProvider?.Invoke();
            if (string.IsNullOrEmpty(folder)) return;

            Directory.CreateDirectory(folder);
            // The name uses local time down to milliseconds, so two captures in the same second
            // still get different files.
            var path = Path.Combine(
                folder, $"Screenshot-{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.png");
            // File.Create overwrites any file already at that path; the using declaration closes
            // the file before the method returns.
            using var file = File.Create(path);
            file.Write(png, 0, length);
            Console.WriteLine($"[MacMeetingControlService] Screenshot saved: {Path.GetFileName(path)}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[MacMeetingControlService] Screenshot copy not saved: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Show the screen-clip selection window.
    /// </summary>
    public override Task<StatusResponse> ShowCaptureScreenClipWindow(StatusRequest request, ServerCallContext context)
    {
        // Opens the selection window on the Mac; the phone follows with CaptureClippedScreen or
        // CancelCaptureScreenClipWindow.
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<StatusResponse>(error));

        Console.WriteLine("[MacMeetingControlService] ShowCaptureScreenClipWindow request received");

        try
        {
            // An exception while opening the window is reported as UnknownInternalError, unlike
            // cancel, which always reports success.
            _clipSelection.ShowSelectionWindow();
            return Task.FromResult(new StatusResponse
            {
                ResponseHeader = CreateResponseHeader()
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacMeetingControlService] Error showing clip window: {ex.Message}");
            return Task.FromResult(new StatusResponse
            {
                ResponseHeader = CreateResponseHeader(true, ResponseErrorCodes.UnknownInternalError)
            });
        }
    }

    /// <summary>
    /// Cancel the screen-clip selection window without capturing.
    /// </summary>
    public override Task<StatusResponse> CancelCaptureScreenClipWindow(StatusRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<StatusResponse>(error));

        Console.WriteLine("[MacMeetingControlService] CancelCaptureScreenClipWindow request received");

        try
        {
            // A failure to cancel is only logged; the phone still gets a success header, since
            // there is nothing further it can do.
            _clipSelection.CancelSelection();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacMeetingControlService] Error cancelling clip window: {ex.Message}");
        }

        return Task.FromResult(new StatusResponse
        {
            ResponseHeader = CreateResponseHeader()
        });
    }

    /// <summary>
    /// Capture the area selected by the screen-clip selection window.
    /// Falls back to a full screen capture when no valid selection is active.
    /// The result is streamed in chunks, tagged with the captured pixel size.
    /// </summary>
    public override async Task CaptureClippedScreen(StatusRequest request, IServerStreamWriter<ScreenCaptureResponse> responseStream, ServerCallContext context)
    {
        // Refusal is written as one error response, the same as in CaptureScreen.
        if (!IsAuthorized(request.RequestHeader, out var authError))
        {
            await responseStream.WriteAsync(Reject<ScreenCaptureResponse>(authError));
            return;
        }

        Console.WriteLine($"[MacMeetingControlService] CaptureClippedScreen request received");

        try
        {
            // bounds is the global desktop rectangle (x, y, width, height).
            var bounds = await _clipSelection.CaptureAndCloseAsync();
            // With no valid selection the call is handed to CaptureScreen with the same request
            // and stream, so authorization runs again and passes on the same header.
            if (bounds == null)
            {
                // No valid selection: capture the whole screen instead.
                Console.WriteLine("[MacMeetingControlService] No valid clip selection, capturing full screen instead");
                // The phone receives full-screen chunks on this stream exactly as if it had called
                // CaptureScreen.
                await CaptureScreen(request, responseStream, context);
                return;
            }

            // Unlike CaptureScreen, width and height come from the selection rectangle, not from
            // the PNG header.
            var (x, y, width, height) = bounds.Value;
            Console.WriteLine($"[MacMeetingControlService] Capturing clipped region: x={x}, y={y}, w={width}, h={height}");

            // Only the selected region is captured; x and y are desktop coordinates, as the
            // selection window reported them.
            var imageData = await _screenCapture.CaptureRegionAsync(x, y, width, height);

            // An empty region capture gets the same all-zero error response used for an empty
            // full-screen capture.
            if (imageData.Length == 0)
            {
                Console.WriteLine("[MacMeetingControlService] No image data captured for clipped region");
                var emptyResponse = new ScreenCaptureResponse
                {
                    ResponseHeader = CreateResponseHeader(true, ResponseErrorCodes.UnknownInternalError),
                    Width = 0,
                    Height = 0,
                    TotalCount = 0,
                    CurrentIndex = 0,
                    CaptureData = Google.Protobuf.ByteString.Empty
                };
                await responseStream.WriteAsync(emptyResponse);
                return;
            }

            // Saved with the same rules as full-screen captures.
            SaveCopy(imageData, imageData.Length);

            var totalChunks = TransferChunks.Count(imageData.Length);

            Console.WriteLine($"[MacMeetingControlService] Sending clipped image: {imageData.Length} bytes in {totalChunks} chunks");

            int chunkIndex = 0;
            foreach (var chunk in TransferChunks.Split(imageData, imageData.Length))
            {
                // Each chunk repeats the selection's width and height and the total count; indices
                // run from 0 in order.
                var chunkResponse = new ScreenCaptureResponse
                {
                    ResponseHeader = CreateResponseHeader(false, ResponseErrorCodes.ResponseNoError),
                    Width = width,
                    Height = height,
                    TotalCount = totalChunks,
                    CurrentIndex = chunkIndex++,
                    CaptureData = chunk
                };
                await responseStream.WriteAsync(chunkResponse);
            }

            Console.WriteLine("[MacMeetingControlService] Clipped screen capture complete");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacMeetingControlService] Error capturing clipped screen: {ex.Message}");

            var errorResponse = new ScreenCaptureResponse
            {
                ResponseHeader = CreateResponseHeader(true, ResponseErrorCodes.UnknownInternalError),
                Width = 0,
                Height = 0,
                TotalCount = 0,
                CurrentIndex = 0,
                CaptureData = Google.Protobuf.ByteString.Empty
            };
            await responseStream.WriteAsync(errorResponse);
        }
    }

    // MARK: - Recording

    public override async Task<StatusResponse> StartRecording(StartRecordingRequest request, ServerCallContext context)
    {
        // Announces the recording to the host, starts the engine, tells the host whether it
        // started, and arms or clears the shared time limit.
        if (!IsAuthorized(request.RequestHeader, out var authError))
            return Reject<StatusResponse>(authError);

        Console.WriteLine($"[MacMeetingControlService] StartRecording request: video={request.EnableVideoCapture}, speaker={request.EnableSpeakerCapture}, mic={request.EnableMicrophoneCapture}");

        // With no recorder instance the request fails with UnknownInternalError, before the host
        // is told anything.
        var recorder = _recorder.Current;
        if (recorder == null)
        {
            Console.WriteLine("[MacMeetingControlService] Recording service not initialized.");
            return new StatusResponse { ResponseHeader = CreateResponseHeader(true, ResponseErrorCodes.UnknownInternalError) };
        }

        // The same activity notice is given to the host on both the success and the failure path.
        var activity  = PhoneActivityNotice.For(request);
        var phoneName = request.RequestHeader.ClientDevice?.DeviceName ?? string.Empty;
        // Awaited before the engine starts, so the host's announcement comes before any capture.
        if (_host != null)
            await _host.AnnounceRecordingAsync(activity, phoneName);

        // The requested file name prefix is cleaned up, with a default chosen by whether video is
        // included, before it reaches the recorder.
        var started = recorder.StartRecording(
            request.EnableVideoCapture,
            request.EnableSpeakerCapture,
            request.EnableMicrophoneCapture,
            RecordingFileName.Sanitize(request.RecordingFileNamePrefix,
                                       RecordingFileName.DefaultFor(request.EnableVideoCapture)));
        // The end watcher is attached only after a successful start, so a refused start leaves no
        // handler on the recorder.
        if (started)
        {
            _host?.NotifyPhoneActivity(activity,
                                       request.RequestHeader.ClientDevice?.DeviceId ?? string.Empty,
                                       phoneName);
            // The engine can also stop without the phone's own Stop; the host
            // has to hear of that too.
            WatchRecordingEnd(recorder);
        }
        else
        {
            _host?.NotifyRecordingNotStarted(activity, phoneName);
        }

        // A refusal must not arm the limit: there is no recording to stop.
        if (started && request.EnableDuration && request.DurationInSeconds > 0)
            RecordingLimit.Start(recorder, TimeSpan.FromSeconds(request.DurationInSeconds));
        else
            RecordingLimit.Cancel();

        // The reply has an error exactly when the engine refused to start; a refusal is reported
        // as UnknownInternalError.
        return new StatusResponse { ResponseHeader = CreateResponseHeader(!started, started ? ResponseErrorCodes.ResponseNoError : ResponseErrorCodes.UnknownInternalError) };
    }

    /// <summary>Tell the host when the engine stops recording.
    /// Self-detaching, so one observation serves one recording.</summary>
    private void WatchRecordingEnd(IScreenRecorder recorder)
    {
        // With no host there is nobody to notify, so no handler is attached.
        var host = _host;
        if (host == null) return;

        // Declared as null first so the lambda can refer to itself when it unsubscribes.
        Action<bool>? onState = null;
        onState = recording =>
        {
            // Events saying recording is on are ignored; only the first event saying it has
            // stopped is acted on.
            if (recording) return;
            // Unsubscribes before notifying, so a second stop event on the same recorder does not
            // notify the host again.
            recorder.RecordingStateChanged -= onState!;
            host.NotifyRecordingEnded();
        };
        recorder.RecordingStateChanged += onState;
    }

    public override Task<StatusResponse> StopRecording(StatusRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<StatusResponse>(error));

        Console.WriteLine("[MacMeetingControlService] StopRecording request received");

        // The limit is cancelled before the recorder stops, so it cannot fire against a recording
        // that the phone has already ended.
        RecordingLimit.Cancel();
        // With no recorder instance this does nothing, and the reply is still a success.
        _recorder.Current?.StopRecording();

        return Task.FromResult(new StatusResponse { ResponseHeader = CreateResponseHeader() });
    }

    public override Task<StatusResponse> EnablePremiumEdition(StatusRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<StatusResponse>(error));

        // Mac host is always premium: reply with OK.
        Console.WriteLine("[MacMeetingControlService] EnablePremiumEdition: no-op (Mac host is always premium-capable)");

        // No state changes; the header already reports premium as enabled for every reply.
        return Task.FromResult(new StatusResponse { ResponseHeader = CreateResponseHeader() });
    }

    // MARK: - Screen Highlighter

    public override Task<StatusResponse> EnableScreenHighlighter(EnableHighlighterRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<StatusResponse>(error));

        Console.WriteLine($"[MacMeetingControlService] EnableScreenHighlighter: mode={request.Mode}, color={request.Color}, opacity={request.Opacity}");

        try
        {
            // Any mode other than Spotlight is shown as the standard highlighter.
            var isSpotlight = request.Mode == HighlighterMode.Spotlight;
            // A missing or malformed colour does not fail the call; ParseColor falls back to its
            // default.
            var (r, g, b) = ParseColor(request.Color);
            // Opacity is passed as received; the header's highlighter fields show the new state on
            // the next reply.
            _highlighter.Show(r, g, b, request.Opacity, isSpotlight);
            return Task.FromResult(new StatusResponse { ResponseHeader = CreateResponseHeader() });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacMeetingControlService] Error enabling highlighter: {ex.Message}");
            return Task.FromResult(new StatusResponse
            {
                ResponseHeader = CreateResponseHeader(true, ResponseErrorCodes.UnknownInternalError)
            });
        }
    }

    public override Task<StatusResponse> DisableScreenHighlighter(StatusRequest request, ServerCallContext context)
    {
        if (!IsAuthorized(request.RequestHeader, out var error))
            return Task.FromResult(Reject<StatusResponse>(error));

        Console.WriteLine("[MacMeetingControlService] DisableScreenHighlighter request received");

        try
        {
            // A failure to hide is only logged; the reply is a success either way.
            _highlighter.Hide();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacMeetingControlService] Error disabling highlighter: {ex.Message}");
        }

        return Task.FromResult(new StatusResponse { ResponseHeader = CreateResponseHeader() });
    }

    /// <summary>Parses #RRGGBB into 0-255 components, defaulting to red.</summary>
    internal static (byte r, byte g, byte b) ParseColor(string? hex)
    {
        // Null, empty or whitespace-only input goes straight to the default colour.
        if (!string.IsNullOrWhiteSpace(hex))
        {
            // TrimStart removes every leading '#', so "##00FF7F" parses the same as "#00FF7F".
            var trimmed = hex!.TrimStart('#');
            // The text must be exactly six hex digits after trimming; "#00FF7F" gives (0, 255,
            // 127), while "#FFF" has three digits and gets the default.
            if (trimmed.Length == 6
                && byte.TryParse(trimmed[..2], System.Globalization.NumberStyles.HexNumber, null, out var r)
                && byte.TryParse(trimmed.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var g)
                && byte.TryParse(trimmed.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
            {
                return (r, g, b);
            }
        }
        // Returned for every input that fails a check above, so the highlighter always has a
        // colour to draw.
        return (0xFF, 0x3B, 0x30); // default red
    }

}
