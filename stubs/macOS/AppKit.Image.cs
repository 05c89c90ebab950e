/*
 * Stands in for macOS's AppKit bitmap representations: an image encoded as a real PNG (8-bit RGB,
 * unfiltered rows, deflated with ZLibStream).
 */
using System.Buffers.Binary;
using System.IO.Compression;
using CoreGraphics;
using Foundation;

namespace AppKit;

public enum NSBitmapImageFileType : ulong
{
    Png = 4,
}

/// <summary>A bitmap of an image that can be written out in a file format.</summary>
public class NSBitmapImageRep : NSObject, IDisposable
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private readonly CGImage _image;

    public NSBitmapImageRep(CGImage cgImage) => _image = cgImage;

    /// <summary>The image as a PNG file; null for any other type.</summary>
    public NSData? RepresentationUsingTypeProperties(NSBitmapImageFileType storageType, NSDictionary? properties = null)
    {
        if (storageType != NSBitmapImageFileType.Png)
            return null;
        int width = (int)_image.Width, height = (int)_image.Height;
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[1 + width * 3];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var rgb = _image.Pixel(x, y);
                    row[1 + x * 3] = (byte)(rgb >> 16);
                    row[2 + x * 3] = (byte)(rgb >> 8);
                    row[3 + x * 3] = (byte)rgb;
                }
                zlib.Write(row);
            }
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth
        header[9] = 2; // colour type: RGB
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return NSData.FromArray(png.ToArray());
    }

    /// <summary>Writes length, type, data and the CRC-32 of type and data.</summary>
    private static void Chunk(Stream png, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        png.Write(word);
        var typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(typed);
        var crc = 0xFFFFFFFFu;
        foreach (var b in typed)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(word, crc ^ 0xFFFFFFFFu);
        png.Write(word);
    }

    public void Dispose()
    {
    }
}
