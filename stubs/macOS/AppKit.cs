/*
 * Stands in for macOS's AppKit framework: the workspace's notification centre, views with their
 * tracking areas and mouse events, and the colours, fonts, paths and paragraph styles a view draws
 * with. There is no screen here, so every drawing call does nothing; views keep their bounds,
 * tracking areas and redraw flag.
 */
using CoreGraphics;
using Foundation;

namespace AppKit;

/// <summary>The shared workspace; its notification centre keeps the observers added to it.</summary>
public class NSWorkspace : NSObject
{
    public static NSWorkspace SharedWorkspace { get; } = new();

    public static NSString WillSleepNotification { get; } = new("NSWorkspaceWillSleepNotification");

    public NSNotificationCenter NotificationCenter { get; } = new();
}

/// <summary>An object that receives mouse events.</summary>
public class NSResponder : NSObject
{
    public virtual void MouseDown(NSEvent theEvent)
    {
    }

    public virtual void MouseEntered(NSEvent theEvent)
    {
    }

    public virtual void MouseExited(NSEvent theEvent)
    {
    }
}

/// <summary>A view: its bounds, tracking areas and redraw flag.</summary>
public class NSView : NSResponder
{
    private readonly List<NSTrackingArea> _trackingAreas = [];

    public CGRect Bounds { get; set; }

    public virtual bool IsFlipped => false;

    /// <summary>Set when the view asks to be redrawn; nothing redraws it here.</summary>
    public bool NeedsDisplay { get; set; }

    public virtual bool AcceptsFirstMouse(NSEvent theEvent) => false;

    public virtual void DrawRect(CGRect dirtyRect)
    {
    }

    public virtual void UpdateTrackingAreas()
    {
    }

    public void AddTrackingArea(NSTrackingArea trackingArea) => _trackingAreas.Add(trackingArea);

    public void RemoveTrackingArea(NSTrackingArea trackingArea) => _trackingAreas.Remove(trackingArea);

    /// <summary>
    /// Converts a point from window coordinates (<paramref name="aView"/> null; the view fills
    /// the window, origin bottom-left) into this view's, flipping y when the view is flipped.
    /// </summary>
    public CGPoint ConvertPointFromView(CGPoint aPoint, NSView? aView) =>
        IsFlipped == (aView?.IsFlipped ?? false) ? aPoint : new CGPoint(aPoint.X, Bounds.Height - aPoint.Y);
}

/// <summary>A mouse event.</summary>
public class NSEvent : NSObject
{
    public CGPoint LocationInWindow { get; init; }
}

/// <summary>When a tracking area reports the mouse.</summary>
[Flags]
public enum NSTrackingAreaOptions : ulong
{
    MouseEnteredAndExited = 0x01,
    ActiveAlways = 0x80,
    InVisibleRect = 0x200,
}

/// <summary>A region of a view whose mouse entries and exits reach its owner.</summary>
public class NSTrackingArea : NSObject
{
    public NSTrackingArea(CGRect rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary? userInfo)
    {
    }
}

/// <summary>A colour; setting it for drawing does nothing.</summary>
public class NSColor : NSObject
{
    public static NSColor White { get; } = new();

    public static NSColor FromSrgb(nfloat red, nfloat green, nfloat blue, nfloat alpha) => new();

    public virtual void SetFill()
    {
    }

    public virtual void SetStroke()
    {
    }
}

/// <summary>A font of a size.</summary>
public class NSFont : NSObject
{
    public static NSFont SystemFontOfSize(nfloat fontSize) => new();

    public static NSFont BoldSystemFontOfSize(nfloat fontSize) => new();
}

/// <summary>Font traits.</summary>
[Flags]
public enum NSFontTraitMask : ulong
{
    Italic = 0x01,
}

/// <summary>The font manager; the stand-in has no other faces, so a converted font is the same font.</summary>
public class NSFontManager : NSObject
{
    public static NSFontManager SharedFontManager { get; } = new();

    public NSFont? ConvertFont(NSFont fontObj, NSFontTraitMask trait) => fontObj;
}

/// <summary>A path; filling and stroking it do nothing.</summary>
public class NSBezierPath : NSObject
{
    public nfloat LineWidth { get; set; } = 1;

    public static NSBezierPath FromRoundedRect(CGRect rect, nfloat xRadius, nfloat yRadius) => new();

    public static NSBezierPath FromOvalInRect(CGRect rect) => new();

    public void MoveTo(CGPoint point)
    {
    }

    public void LineTo(CGPoint point)
    {
    }

    public void Fill()
    {
    }

    public void Stroke()
    {
    }
}

/// <summary>A run's font and colour.</summary>
public class NSStringAttributes
{
    public NSFont? Font { get; set; }

    public NSColor? ForegroundColor { get; set; }
}

/// <summary>Attribute names for attributed strings.</summary>
public static class NSStringAttributeKey
{
    public static NSString ParagraphStyle { get; } = new("NSParagraphStyle");
}

public enum NSTextAlignment : ulong
{
    Right = 1,
}

public enum NSWritingDirection : long
{
    RightToLeft = 1,
}

/// <summary>A paragraph's layout.</summary>
public class NSParagraphStyle : NSObject
{
}

/// <summary>A paragraph style that can be changed.</summary>
public class NSMutableParagraphStyle : NSParagraphStyle
{
    public NSTextAlignment Alignment { get; set; }

    public NSWritingDirection BaseWritingDirection { get; set; }
}
