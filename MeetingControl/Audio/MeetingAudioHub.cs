/*
 * Shares the meeting's audio with every phone that listens. One source runs while at least one
 * phone listens; each phone gets its own short queue of frames (the oldest dropped when it falls
 * behind), written to its gRPC stream until the phone cancels or End is called for it. A phone that
 * opens a second stream ends its first. StreamingChanged tells the caption bar and the activity
 * notices when a phone starts or stops listening.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Grpc.Core;
using MeetingControlProto;

namespace MeetingControl.Audio;

/// <summary>What one phone's stream carried.</summary>
public readonly record struct AudioStreamStats(long FramesSent, long BytesSent);

/// <summary>Hands the frames of the one meeting-audio source to each listening phone.</summary>
public sealed class MeetingAudioHub
{
    private sealed class Listener
    {
        public readonly Channel<AudioFrame> Frames = Channel.CreateBounded<AudioFrame>(
            new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropOldest });
        public readonly CancellationTokenSource Ended = new();
    }

    private readonly IMeetingAudioSource _source;
    private readonly ConcurrentDictionary<string, Listener> _listeners = new();
    private readonly object _gate = new();
    private long _sequence;

    public MeetingAudioHub(IMeetingAudioSource source) => _source = source;

    /// <summary>A phone started (true) or stopped (false) listening: device id, device name, on.</summary>
    public event Action<string, string, bool>? StreamingChanged;

    /// <summary>
    /// Writes the meeting audio to the phone that sent the request until
    /// <paramref name="cancellationToken"/> fires or End is called for its device id.
    /// </summary>
    public async Task<AudioStreamStats> ServeViaGrpcAsync(AudioStreamRequest request,
        IServerStreamWriter<AudioFrame> responseStream, CancellationToken cancellationToken)
    {
        var deviceId = request.RequestHeader?.ClientDevice?.DeviceId ?? string.Empty;
        var name = request.RequestHeader?.ClientDevice?.DeviceName ?? string.Empty;
        var me = new Listener();
        Listener? earlier;
        lock (_gate)
        {
            _listeners.TryGetValue(deviceId, out earlier);
            _listeners[deviceId] = me;
            if (earlier == null && _listeners.Count == 1)
                _source.Start(Deliver);
        }
        earlier?.Ended.Cancel();
        StreamingChanged?.Invoke(deviceId, name, true);

        long frames = 0, bytes = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, me.Ended.Token);
        try
        {
            await foreach (var frame in me.Frames.Reader.ReadAllAsync(stop.Token))
            {
                await responseStream.WriteAsync(frame);
                frames++;
                bytes += frame.Pcm.Length;
            }
        }
        catch (OperationCanceledException)
        {
            // The phone went away or End was called: the stream is over.
        }
        finally
        {
            bool removed;
            lock (_gate)
            {
                // A second stream of the same phone replaced this one; it still listens.
                removed = _listeners.TryRemove(new KeyValuePair<string, Listener>(deviceId, me));
                if (removed && _listeners.IsEmpty)
                    _source.Stop();
            }
            if (removed)
                StreamingChanged?.Invoke(deviceId, name, false);
        }
        return new AudioStreamStats(frames, bytes);
    }

    /// <summary>Ends the stream of this phone, if it listens.</summary>
    public void End(string deviceId)
    {
        if (_listeners.TryGetValue(deviceId, out var listener))
            listener.Ended.Cancel();
    }

    /// <summary>Numbers a frame of the source and queues it for every listening phone.</summary>
    private void Deliver(AudioFrame frame)
    {
        frame.Sequence = (ulong)Interlocked.Increment(ref _sequence);
        foreach (var listener in _listeners.Values)
            listener.Frames.Writer.TryWrite(frame);
    }
}
