/*
 * Lets gRPC service code ask, for each call, whether its ServerCallContext arrived encrypted.
 */
using Grpc.Core;

namespace MeetingControlServer.Avalonia.Services;

/// <summary>Whether this request arrived over the encrypted listener.</summary>
public interface IRequestTransport
{
    bool IsEncrypted(ServerCallContext context);
}
