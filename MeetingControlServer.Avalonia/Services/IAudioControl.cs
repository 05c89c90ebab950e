/*
 * Declares microphone and speaker presence, input and output mute, and an integer output volume.
 */
namespace MeetingControlServer.Avalonia.Services;

public interface IAudioControl
{
    bool HasMicrophone();
    bool HasSpeaker();
    bool IsInputMuted();
    bool IsOutputMuted();
    int GetOutputVolume();
    void SetInputMuted(bool muted);
    void SetOutputMuted(bool muted);
    void SetOutputVolume(int volume);
}
