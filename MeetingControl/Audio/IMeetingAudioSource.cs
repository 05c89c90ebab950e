/*
 * The meeting's audio as the hub consumes it: one source, started when the first phone listens and
 * stopped after the last.
 */
using MeetingControlProto;

namespace MeetingControl.Audio;

/// <summary>The meeting's audio (the system's output on a Mac), delivered as PCM frames.</summary>
public interface IMeetingAudioSource
{
    /// <summary>Starts capturing; each frame (Pcm, SampleRate, Channels) is handed to deliver until Stop.</summary>
    void Start(Action<AudioFrame> deliver);

    /// <summary>Stops capturing; no frame is delivered after it returns.</summary>
    void Stop();
}
