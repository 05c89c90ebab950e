/*
 * Stands in for macOS's CoreGraphics images: a screenshot of the stand-in display is a size and the
 * place on the display it was taken from; its pixels are a checkerboard of 64-pixel squares.
 */
namespace CoreGraphics;

/// <summary>A bitmap image.</summary>
public class CGImage : IDisposable
{
    internal CGImage(int left, int top, int width, int height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    internal int Left { get; }

    internal int Top { get; }

    public nint Width { get; }

    public nint Height { get; }

    /// <summary>The pixel's 0xRRGGBB at (x, y) of the image.</summary>
    internal int Pixel(int x, int y) => (((Left + x) / 64 + (Top + y) / 64) & 1) == 0 ? 0x2B3A55 : 0x3C5078;

    public void Dispose()
    {
    }
}
