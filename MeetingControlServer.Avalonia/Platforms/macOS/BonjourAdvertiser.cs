/*
 * Publishes the host over Bonjour (mDNS) with NSNetService so phones find it without scanning:
 * the service carries the device name and TLS port, and its TXT record the device id and both
 * ports. Advertise replaces an earlier advertisement; Stop withdraws it.
 */
using Foundation;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>The host's mDNS advertisement.</summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public sealed class BonjourAdvertiser
{
    private const string ServiceType = "_meetingcontrol._tcp.";
    private NSNetService? _service;

    public void Advertise(string name, string deviceId, int port, int tlsPort)
    {
        Stop();
        var service = new NSNetService("local.", ServiceType, name, tlsPort);
        service.SetTxtData(NSNetService.DataFromTxtRecord(NSDictionary.FromObjectsAndKeys(
            [NSData.FromString(deviceId), NSData.FromString(port.ToString()), NSData.FromString(tlsPort.ToString())],
            [new NSString("id"), new NSString("port"), new NSString("tlsPort")])));
        service.Publish();
        _service = service;
    }

    public void Stop()
    {
        _service?.Stop();
        _service = null;
    }
}
