/*
 * Stands in for macOS's ScreenCaptureKit screenshots and sample-buffer outputs. A screenshot is an
 * image of the configured size (the display's when unset) taken at the source rectangle's origin.
 * A stream that captures audio hands each audio output a 20 ms buffer every 20 ms while it
 * captures: a quiet 440 Hz tone as 32-bit float, one channel after the other (non-interleaved),
 * at the configured sample rate and channel count (48 kHz, 2 channels unless set).
 */
using CoreFoundation;
using CoreGraphics;
using CoreMedia;
using Foundation;
using MacOS.Stubs;

namespace ScreenCaptureKit;

public enum SCStreamOutputType : long
{
    Screen = 0,
    Audio = 1,
}

/// <summary>Receives a stream's sample buffers.</summary>
public interface ISCStreamOutput
{
    [Export("stream:didOutputSampleBuffer:ofType:")]
    void DidOutputSampleBuffer(SCStream stream, CMSampleBuffer sampleBuffer, SCStreamOutputType type) { }
}

public partial class SCStreamConfiguration
{
    /// <summary>The part of the display captured, in its coordinates; empty means all of it.</summary>
    public CGRect SourceRect { get; set; }

    public nint SampleRate { get; set; } = 48000;

    public nint ChannelCount { get; set; } = 2;
}

/// <summary>Takes single images of what a filter shows.</summary>
public static class SCScreenshotManager
{
    public static Task<CGImage> CaptureImageAsync(SCContentFilter contentFilter, SCStreamConfiguration config)
    {
        var (width, height) = StandIn.DisplaySize;
        return Task.FromResult(new CGImage((int)config.SourceRect.X, (int)config.SourceRect.Y,
            config.Width > 0 ? (int)config.Width : width, config.Height > 0 ? (int)config.Height : height));
    }
}

public partial class SCStream
{
    private static readonly TimeSpan AudioBufferLength = TimeSpan.FromMilliseconds(20);
    private readonly List<(ISCStreamOutput Output, SCStreamOutputType Type)> _outputs = [];
    private Timer? _audioTimer;
    private long _audioSamples;

    /// <summary>Adds an output for one type of sample buffer; null queue is the framework's own.</summary>
    public bool AddStreamOutput(ISCStreamOutput output, SCStreamOutputType type, DispatchQueue? sampleHandlerQueue, out NSError? error)
    {
        lock (_gate)
            _outputs.Add((output, type));
        error = null;
        return true;
    }

    partial void StartOutputs()
    {
        if (_configuration.CapturesAudio && _outputs.Any(o => o.Type == SCStreamOutputType.Audio))
            _audioTimer = new Timer(_ => AudioTick(), null, AudioBufferLength, AudioBufferLength);
    }

    partial void StopOutputs()
    {
        _audioTimer?.Dispose();
        _audioTimer = null;
    }

    /// <summary>Builds the next tone buffer and hands it to the audio outputs, outside the gate.</summary>
    private void AudioTick()
    {
        ISCStreamOutput[] targets;
        int rate, channels;
        long first;
        lock (_gate)
        {
            if (_audioTimer is null)
                return;
            targets = _outputs.Where(o => o.Type == SCStreamOutputType.Audio).Select(o => o.Output).ToArray();
            rate = (int)_configuration.SampleRate;
            channels = (int)_configuration.ChannelCount;
            first = _audioSamples;
            _audioSamples += rate / 50;
        }
        var count = rate / 50;
        var data = new byte[count * channels * sizeof(float)];
        for (var c = 0; c < channels; c++)
            for (var i = 0; i < count; i++)
                BitConverter.TryWriteBytes(data.AsSpan((c * count + i) * sizeof(float)),
                    (float)(0.05 * Math.Sin(2 * Math.PI * 440 * (first + i) / rate)));
        var buffer = new CMSampleBuffer(data);
        foreach (var output in targets)
            output.DidOutputSampleBuffer(this, buffer, SCStreamOutputType.Audio);
    }
}
