/*
 * Exposes the host's current IScreenRecorder to other projects; Current may be null.
 */
using MeetingControlServer.Avalonia.Platforms.macOS;

namespace MeetingControlServer.Avalonia.Services;

/// <summary>The recorder the host created, shared with sibling platform projects.</summary>
public interface IScreenRecorderAccessor
{
    IScreenRecorder? Current { get; }
}
