/*
 * One address the host's server listens on, as the connection dialog lists it.
 */
namespace MeetingControl.Helpers;

/// <summary>An address and port a phone can reach this host on, with the host's id and message versions.</summary>
public sealed class ServerConnectionInfo
{
    public string IpAddress { get; init; } = string.Empty;
    public int Port { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public int MajorVersion { get; init; }
    public int MinorVersion { get; init; }
}
