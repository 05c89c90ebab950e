/*
 * The other part of MacMeetingControlService: the refusal reply that an RPC sends when a request
 * fails its checks, built the same way for every reply type through the protobuf descriptor.
 */
using Google.Protobuf;
using MeetingControlProto;

namespace MeetingControlServer.Avalonia.Services;

public partial class MacMeetingControlService
{
    /// <summary>
    /// A new, otherwise empty reply whose response_header carries <paramref name="error"/>.
    /// </summary>
    private T Reject<T>(ResponseErrorCodes error) where T : IMessage<T>, new()
    {
        var reply = new T();
        reply.Descriptor.FindFieldByName("response_header").Accessor
            .SetValue(reply, CreateResponseHeader(true, error));
        return reply;
    }
}
