/*
 * Stands in for macOS's AppKit windows: the application's main thread, windows and panels, and the
 * main screen (the stand-in display, see MacOS.Stubs.StandIn). Nothing is drawn: a window keeps its
 * frame, level, sharing type and visibility, and sizes its content view to its frame. The main
 * thread is one queue that runs the work given to it in order.
 */
using CoreGraphics;
using Foundation;
using MacOS.Stubs;

namespace AppKit;

/// <summary>The application.</summary>
public class NSApplication : NSResponder
{
    private static readonly Lock Gate = new();
    private static Task _main = Task.CompletedTask;

    public static NSApplication SharedApplication { get; } = new();

    /// <summary>Queues the action on the main thread and returns at once.</summary>
    public void BeginInvokeOnMainThread(Action action)
    {
        lock (Gate)
            _main = _main.ContinueWith(_ => action(), TaskScheduler.Default);
    }
}

[Flags]
public enum NSWindowStyle : ulong
{
    Borderless = 0,
    NonactivatingPanel = 1 << 7,
}

public enum NSBackingStore : ulong
{
    Buffered = 2,
}

public enum NSWindowLevel : long
{
    Floating = 3,
}

/// <summary>Whether screen capture and sharing can see a window's content.</summary>
public enum NSWindowSharingType : ulong
{
    None = 0,
    ReadOnly = 1,
}

[Flags]
public enum NSWindowCollectionBehavior : ulong
{
    CanJoinAllSpaces = 1 << 0,
    FullScreenAuxiliary = 1 << 8,
}

/// <summary>A window: its frame, content view and on-screen state.</summary>
public class NSWindow : NSResponder
{
    private NSView? _contentView;

    public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation)
    {
        Frame = contentRect;
    }

    public CGRect Frame { get; private set; }

    public NSWindowLevel Level { get; set; }

    public bool IsOpaque { get; set; } = true;

    public NSColor? BackgroundColor { get; set; }

    public bool HidesOnDeactivate { get; set; }

    public NSWindowCollectionBehavior CollectionBehavior { get; set; }

    public NSWindowSharingType SharingType { get; set; } = NSWindowSharingType.ReadOnly;

    public bool IsVisible { get; private set; }

    /// <summary>The view filling the window; it takes the window's size.</summary>
    public NSView? ContentView
    {
        get => _contentView;
        set
        {
            _contentView = value;
            SetFrame(Frame, false);
        }
    }

    public void SetFrame(CGRect frameRect, bool display)
    {
        Frame = frameRect;
        if (_contentView != null)
            _contentView.Bounds = new CGRect(0, 0, frameRect.Width, frameRect.Height);
    }

    public void OrderFrontRegardless() => IsVisible = true;

    public void OrderOut(NSObject? sender) => IsVisible = false;

    /// <summary>Starts a drag of the window by the mouse; there is no mouse here.</summary>
    public void PerformWindowDrag(NSEvent theEvent)
    {
    }
}

/// <summary>A panel: a window that floats over others.</summary>
public class NSPanel : NSWindow
{
    public NSPanel(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation)
        : base(contentRect, aStyle, bufferingType, deferCreation)
    {
        HidesOnDeactivate = true;
    }
}

/// <summary>A screen: the stand-in display, origin bottom-left.</summary>
public class NSScreen : NSObject
{
    public static NSScreen? MainScreen => new();

    /// <summary>The screen less the menu bar and Dock: all of it here.</summary>
    public CGRect VisibleFrame
    {
        get
        {
            var (width, height) = StandIn.DisplaySize;
            return new CGRect(0, 0, width, height);
        }
    }
}
