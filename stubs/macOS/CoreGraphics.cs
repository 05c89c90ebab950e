/*
 * Stands in for macOS's CoreGraphics types: the points and rectangles views are laid out and drawn
 * with, in nfloat like the bindings (y grows toward Bottom, as in a flipped view).
 */
namespace CoreGraphics;

/// <summary>A point.</summary>
public struct CGPoint
{
    public CGPoint(nfloat x, nfloat y) { X = x; Y = y; }

    public CGPoint(double x, double y) : this((nfloat)x, (nfloat)y) { }

    public nfloat X { get; set; }

    public nfloat Y { get; set; }
}

/// <summary>A rectangle: origin and size.</summary>
public struct CGRect
{
    public CGRect(nfloat x, nfloat y, nfloat width, nfloat height) { X = x; Y = y; Width = width; Height = height; }

    public CGRect(double x, double y, double width, double height)
        : this((nfloat)x, (nfloat)y, (nfloat)width, (nfloat)height) { }

    public nfloat X { get; set; }

    public nfloat Y { get; set; }

    public nfloat Width { get; set; }

    public nfloat Height { get; set; }

    public readonly nfloat Left => X;

    public readonly nfloat Top => Y;

    public readonly nfloat Right => X + Width;

    public readonly nfloat Bottom => Y + Height;

    /// <summary>True when the point lies inside, the right and bottom edges excluded.</summary>
    public readonly bool Contains(CGPoint point) =>
        point.X >= Left && point.X < Right && point.Y >= Top && point.Y < Bottom;
}
