/*
 * Captures the meeting's audio (the system's output, this app's own left out) with a
 * ScreenCaptureKit stream of the main display that captures audio, and hands each buffer on as a
 * frame of 16-bit little-endian interleaved PCM at 48 kHz, 2 channels (ScreenCaptureKit delivers
 * 32-bit float, one channel after the other). The stream is set up off the caller's thread; a Stop
 * before it is up cancels it, and no frame is delivered once Stop returns.
 */
using System.Buffers.Binary;
using CoreMedia;
using Foundation;
using MeetingControl.Audio;
using MeetingControlProto;
using ScreenCaptureKit;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>IMeetingAudioSource over ScreenCaptureKit's audio capture.</summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public sealed class MacMeetingAudioSource : IMeetingAudioSource
{
    private const int SampleRate = 48000;
    private const int Channels = 2;

    private readonly object _gate = new object();
    private Action<AudioFrame>? _deliver;
    private SCStream? _stream;
    /// <summary>Counts starts and stops, so a setup that finishes after a Stop is dropped.</summary>
    private int _run;

    public void Start(Action<AudioFrame> deliver)
    {
        int run;
        lock (_gate)
        {
            _deliver = deliver;
            run = ++_run;
        }
        _ = StartAsync(run);
    }

    public void Stop()
    {
        SCStream? stream;
        lock (_gate)
        {
            _run++;
            _deliver = null;
            stream = _stream;
            _stream = null;
        }
        stream?.StopCapture(error =>
        {
            if (error != null)
                Console.WriteLine($"[MacMeetingAudioSource] Stop: {error.LocalizedDescription}");
        });
    }

    private async Task StartAsync(int run)
    {
        try
        {
            var display = (await SCShareableContent.GetShareableContentAsync()).Displays.First();
            // The smallest video ScreenCaptureKit takes, once a second: only the audio is used.
            var stream = new SCStream(new SCContentFilter(display, [], SCContentFilterOption.Exclude),
                new SCStreamConfiguration
                {
                    Width = 2,
                    Height = 2,
                    MinimumFrameInterval = new CMTime(1, 1),
                    CapturesAudio = true,
                    ExcludesCurrentProcessAudio = true,
                    SampleRate = SampleRate,
                    ChannelCount = Channels,
                }, null);
            if (!stream.AddStreamOutput(new AudioOutput(this), SCStreamOutputType.Audio, null, out var addError))
                throw new InvalidOperationException(addError?.LocalizedDescription);
            lock (_gate)
            {
                if (run != _run)
                    return;
                _stream = stream;
                stream.StartCapture(error =>
                {
                    if (error != null)
                        Console.WriteLine($"[MacMeetingAudioSource] Start: {error.LocalizedDescription}");
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacMeetingAudioSource] Start failed: {ex.Message}");
        }
    }

    /// <summary>Converts a planar float buffer to interleaved 16-bit PCM and delivers it.</summary>
    private void OnAudio(CMSampleBuffer sampleBuffer)
    {
        using var block = sampleBuffer.GetDataBuffer();
        if (block is null || block.CopyDataBytes(0, block.DataLength, out var data) != CMBlockBufferError.None)
            return;
        var samples = data.Length / sizeof(float) / Channels;
        var pcm = new byte[samples * Channels * sizeof(short)];
        for (var i = 0; i < samples; i++)
            for (var c = 0; c < Channels; c++)
            {
                var value = Math.Clamp(BitConverter.ToSingle(data, (c * samples + i) * sizeof(float)), -1f, 1f);
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan((i * Channels + c) * sizeof(short)), (short)(value * short.MaxValue));
            }
        var frame = new AudioFrame
        {
            Pcm = Google.Protobuf.ByteString.CopyFrom(pcm),
            SampleRate = SampleRate,
            Channels = Channels,
        };
        lock (_gate)
            _deliver?.Invoke(frame);
    }

    /// <summary>The stream's audio output.</summary>
    private sealed class AudioOutput : NSObject, ISCStreamOutput
    {
        private readonly MacMeetingAudioSource _owner;

        public AudioOutput(MacMeetingAudioSource owner)
        {
            _owner = owner;
        }

        [Export("stream:didOutputSampleBuffer:ofType:")]
        public void DidOutputSampleBuffer(SCStream stream, CMSampleBuffer sampleBuffer, SCStreamOutputType type)
        {
            if (type == SCStreamOutputType.Audio)
                _owner.OnAudio(sampleBuffer);
        }
    }
}
