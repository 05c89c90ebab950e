/*
 * Reads an image's pixel size from its PNG header, so a screenshot's reply carries the size of
 * the image it holds rather than a guess.
 */
using System.Buffers.Binary;

namespace MeetingControl.Helpers;

/// <summary>The width and height a PNG's IHDR chunk states.</summary>
public static class PngSize
{
    static readonly byte[] Signature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>True with the size when <paramref name="png"/> starts with the PNG signature and an
    /// IHDR chunk; false with both sizes 0 otherwise.</summary>
    public static bool TryRead(byte[]? png, out int width, out int height)
    {
        width = height = 0;
        // Signature (8), chunk length (4), "IHDR" (4), width (4), height (4).
        if (png is null || png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(Signature) ||
            !png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return false;
        var w = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        var h = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        if (w <= 0 || h <= 0) return false;
        width = w;
        height = h;
        return true;
    }
}
