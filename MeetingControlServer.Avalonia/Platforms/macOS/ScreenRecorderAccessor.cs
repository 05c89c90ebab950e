/*
 * Gives the service layer whatever ScreenRecorder.Current returns, read again on every access.
 */
using MeetingControlServer.Avalonia.Services;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class ScreenRecorderAccessor : IScreenRecorderAccessor
{
    public IScreenRecorder Current => ScreenRecorder.Current;
}
