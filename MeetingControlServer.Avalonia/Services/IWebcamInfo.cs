/*
 * Declares one check for whether a camera can be opened.
 */
namespace MeetingControlServer.Avalonia.Services;

/// <summary>Whether this machine can open a camera.</summary>
public interface IWebcamInfo
{
    bool HasWebcam();
}
