/*
 * Checks that one MeetingAudioHub shares a single IMeetingAudioSource among the phones that stream
 * from it. The first stream starts the source, and the source stops only when the last stream
 * ends. Each phone gets its own copy of every frame sent while it listens, and each serving task
 * ends with that stream's frame and byte counts. StreamingChanged is checked to fire once on and
 * once off per phone. A second stream with the same client id replaces the first one without
 * touching the source.
 */
using Grpc.Core;
using Google.Protobuf;
using MeetingControl.Audio;
using MeetingControlProto;
using MeetingControl.Tests.Jobs;
using Xunit;

namespace MeetingControl.Tests.Audio;

public class MeetingAudioHubTests
{
    /// <summary>A source the test feeds by hand.</summary>
    private sealed class FakeSource : IMeetingAudioSource
    {
        /// <summary>
        /// Holds the hub's delivery callback between Start and Stop, so Send can push frames by
        /// hand; the counters show how often the hub started and stopped the source.
        /// </summary>
        public Action<AudioFrame>? Deliver;
        public int Starts, Stops;
        public void Start(Action<AudioFrame> deliver) { Deliver = deliver; Starts++; }
        public void Stop() { Deliver = null; Stops++; }
        /// <summary>
        /// Each frame carries a zeroed PCM buffer of the given size, so the byte totals in the
        /// stats are the sums of these sizes.
        /// </summary>
        public void Send(int bytes) => Deliver!(new AudioFrame { Pcm = ByteString.CopyFrom(new byte[bytes]), SampleRate = 48000, Channels = 2 });
    }

    /// <summary>A phone's end of the stream: keeps what it was sent.</summary>
    private sealed class Phone : IServerStreamWriter<AudioFrame>
    {
        public readonly List<AudioFrame> Frames = new();
        public WriteOptions? WriteOptions { get; set; }
        public Task WriteAsync(AudioFrame message)
        {
            // The list is locked because the hub may write to it while the test reads Count.
            lock (Frames) Frames.Add(message);
            return Task.CompletedTask;
        }
        public int Count { get { lock (Frames) return Frames.Count; } }
    }

    private static AudioStreamRequest Request(string id) => new()
    {
        RequestHeader = new RequestHeader { ClientDevice = new DeviceProfile { DeviceId = id, DeviceName = id.ToUpperInvariant() } },
        ClientId = id,
    };

    [Fact]
    public async Task OneSource_ServesEachPhoneUntilItLeaves()
    {
        var source = new FakeSource();
        var hub = new MeetingAudioHub(source);
        var changes = new List<string>();
        hub.StreamingChanged += (id, name, on) => { lock (changes) changes.Add($"{id} {name} {on}"); };
        var (a, b) = (new Phone(), new Phone());
        using var bGone = new CancellationTokenSource();

        var servingA = hub.ServeViaGrpcAsync(Request("a"), a, CancellationToken.None);
        var servingB = hub.ServeViaGrpcAsync(Request("b"), b, bGone.Token);
        // Two streams but one start: the second phone joins the running source.
        Assert.Equal(1, source.Starts);
        source.Send(10);
        source.Send(20);
        await DesktopHost.Until(() => a.Count == 2 && b.Count == 2);
        // Sequence numbers start at 1 for each stream and count the frames that stream was sent.
        Assert.Equal(new ulong[] { 1, 2 }, a.Frames.Select(f => f.Sequence));

        hub.End("a");
        var statsA = await servingA;
        // Two frames of 10 and 20 bytes give 2 frames and 30 bytes.
        Assert.Equal(new AudioStreamStats(2, 30), statsA);
        // Phone b still listens, so the source keeps running.
        Assert.Equal(0, source.Stops);
        source.Send(5);
        await DesktopHost.Until(() => b.Count == 3);
        // Phone a's stream has ended, so the third frame is not added to it.
        Assert.Equal(2, a.Count);

        bGone.Cancel();
        // The third frame of 5 bytes went only to b, giving 3 frames and 10 + 20 + 5 = 35 bytes; b
        // was the last stream, so the source stops.
        Assert.Equal(new AudioStreamStats(3, 35), await servingB);
        Assert.Equal(1, source.Stops);
        Assert.Equal(new[] { "a A True", "b B True", "a A False", "b B False" }, changes);
    }

    [Fact]
    public async Task SecondStreamOfAPhone_EndsItsFirstAndKeepsListening()
    {
        var source = new FakeSource();
        var hub = new MeetingAudioHub(source);
        var offs = 0;
        hub.StreamingChanged += (_, _, on) => { if (!on) offs++; };
        using var gone = new CancellationTokenSource();

        var first = hub.ServeViaGrpcAsync(Request("a"), new Phone(), CancellationToken.None);
        var second = hub.ServeViaGrpcAsync(Request("a"), new Phone(), gone.Token);
        // The first stream of client a ends as soon as a second one with the same id arrives.
        await first;
        // The replaced stream neither stops the source nor raises an off change.
        Assert.Equal((1, 0, 0), (source.Starts, source.Stops, offs));

        gone.Cancel();
        await second;
        Assert.Equal((1, 1, 1), (source.Starts, source.Stops, offs));
    }
}
