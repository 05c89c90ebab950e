/*
 * Reports whether a gRPC call arrived over HTTPS by reading the Kestrel HTTP request behind its
 * call context.
 */
using Grpc.Core;
using MeetingControlServer.Avalonia.Services;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

// Thin extension wrapper; excluded from coverage.
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class KestrelRequestTransport : IRequestTransport
{
    public bool IsEncrypted(ServerCallContext context) => context.GetHttpContext().Request.IsHttps;
}
