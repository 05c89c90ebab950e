/*
 * Cuts an image into the pieces the screenshot RPCs stream to the phone. Every piece but the last
 * has the one fixed ChunkSize, which keeps each message well under gRPC's 4 MB limit.
 */
using Google.Protobuf;

namespace MeetingControl.Helpers;

/// <summary>Splits data into gRPC-sized chunks, in order.</summary>
public static class TransferChunks
{
    /// <summary>The size of every chunk but the last (1 MiB).</summary>
    public const int ChunkSize = 1024 * 1024;

    /// <summary>How many chunks <paramref name="length"/> bytes take; 0 for none.</summary>
    public static int Count(int length) => length <= 0 ? 0 : (length + ChunkSize - 1) / ChunkSize;

    /// <summary>The first <paramref name="length"/> bytes of <paramref name="data"/>, chunk by chunk.</summary>
    public static IEnumerable<ByteString> Split(byte[] data, int length)
    {
        for (int offset = 0; offset < length; offset += ChunkSize)
            yield return ByteString.CopyFrom(data, offset, Math.Min(ChunkSize, length - offset));
    }
}
