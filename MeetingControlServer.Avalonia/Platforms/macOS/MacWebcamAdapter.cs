/*
 * Exposes the macOS webcam presence check through IWebcamInfo by forwarding to the static helper.
 */
using MeetingControlServer.Avalonia.Services;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class MacWebcamAdapter : IWebcamInfo
{
    public bool HasWebcam() => MacWebcamControl.HasWebcam();
}
