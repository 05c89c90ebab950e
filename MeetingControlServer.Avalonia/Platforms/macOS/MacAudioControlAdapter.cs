/*
 * Adapts the static macOS audio helper to IAudioControl, so the service layer can query and set
 * microphone and speaker presence, mute state and output volume. Every member passes its arguments
 * and result through unchanged and keeps no state of its own.
 */
using MeetingControlServer.Avalonia.Services;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

// Each member delegates to the static audio helper; excluded from coverage like the
// other OS adapters.
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class MacAudioControlAdapter : IAudioControl
{
    public bool HasMicrophone() => MacAudioControl.HasMicrophone();
    public bool HasSpeaker() => MacAudioControl.HasSpeaker();
    public bool IsInputMuted() => MacAudioControl.IsInputMuted();
    public bool IsOutputMuted() => MacAudioControl.IsOutputMuted();
    public int GetOutputVolume() => MacAudioControl.GetOutputVolume();
    public void SetInputMuted(bool muted) => MacAudioControl.SetInputMuted(muted);
    public void SetOutputMuted(bool muted) => MacAudioControl.SetOutputMuted(muted);
    public void SetOutputVolume(int volume) => MacAudioControl.SetOutputVolume(volume);
}
