/*
 * Stands in for macOS's Foundation framework: the objects, strings, errors, URLs, notifications,
 * process activities, the main bundle and attributed strings the program uses. There is no
 * Objective-C runtime here, so objects are plain .NET objects; the main bundle has no Info.plist,
 * notification observers are kept and called when a name is posted, and drawing does nothing.
 */
using AppKit;
using CoreGraphics;

namespace Foundation;

/// <summary>The root of the stand-in's objects.</summary>
public class NSObject
{
}

/// <summary>Names the Objective-C selector a method answers; the stand-in only carries it.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
public sealed class ExportAttribute(string? selector) : Attribute
{
    public string? Selector { get; } = selector;
}

/// <summary>An immutable string.</summary>
public class NSString(string str) : NSObject
{
    private readonly string _value = str;

    public override string ToString() => _value;

    public static implicit operator string?(NSString? str) => str?._value;

    public static explicit operator NSString?(string? str) => str is null ? null : new NSString(str);
}

/// <summary>An error with its user-facing text.</summary>
public class NSError : NSObject
{
    internal NSError(string description) => LocalizedDescription = description;

    public virtual string LocalizedDescription { get; }
}

/// <summary>A file URL.</summary>
public class NSUrl : NSObject
{
    private NSUrl(string path) => Path = path;

    public static NSUrl FromFilename(string url) => new(System.IO.Path.GetFullPath(url));

    /// <summary>The file's path.</summary>
    public string? Path { get; }
}

/// <summary>A range of characters.</summary>
public struct NSRange(nint start, nint len)
{
    public nint Location = start;
    public nint Length = len;
}

/// <summary>A dictionary of objects by key (see Foundation.NetService.cs).</summary>
public partial class NSDictionary : NSObject
{
}

/// <summary>A notification handed to its observers.</summary>
public class NSNotification : NSObject
{
    internal NSNotification(string name) => Name = name;

    public string Name { get; }
}

/// <summary>Keeps observers by notification name and calls them when that name is posted.</summary>
public class NSNotificationCenter : NSObject
{
    private readonly List<(string? Name, Action<NSNotification> Notify, NSObject Token)> _observers = [];

    /// <summary>Adds an observer for <paramref name="aName"/> (every name when null) and returns its token.</summary>
    public NSObject AddObserver(NSString? aName, Action<NSNotification> notify, NSObject? fromObject = null)
    {
        var token = new NSObject();
        lock (_observers) _observers.Add((aName, notify, token));
        return token;
    }

    /// <summary>Calls every observer of <paramref name="aName"/>, in the order they were added.</summary>
    public void PostNotificationName(string aName, NSObject? anObject)
    {
        Action<NSNotification>[] targets;
        lock (_observers)
            targets = _observers.Where(o => o.Name is null || o.Name == aName).Select(o => o.Notify).ToArray();
        var notification = new NSNotification(aName);
        foreach (var notify in targets)
            notify(notification);
    }
}

/// <summary>Kinds of activity a process declares to the system.</summary>
[Flags]
public enum NSActivityOptions : ulong
{
    UserInitiatedAllowingIdleSystemSleep = 0x00EFFFFF,
}

/// <summary>The running process; its activities only keep App Nap away on macOS, so here they are tokens.</summary>
public class NSProcessInfo : NSObject
{
    public static NSProcessInfo ProcessInfo { get; } = new();

    public NSObject BeginActivity(NSActivityOptions options, string reason) => new();

    public void EndActivity(NSObject activity)
    {
    }
}

/// <summary>The app bundle; the stand-in's has no Info.plist, so it has no keys.</summary>
public class NSBundle : NSObject
{
    public static NSBundle MainBundle { get; } = new();

    public NSObject? ObjectForInfoDictionary(string key) => null;
}

/// <summary>Text with attributes; drawing it does nothing.</summary>
public class NSAttributedString : NSObject
{
    protected NSAttributedString() => Value = "";

    public NSAttributedString(string str, NSStringAttributes attributes) => Value = str;

    public string Value { get; protected set; }

    public nint Length => Value.Length;

    public void DrawAtPoint(CGPoint point)
    {
    }

    public void DrawInRect(CGRect rect)
    {
    }
}

/// <summary>Attributed text that can grow.</summary>
public class NSMutableAttributedString : NSAttributedString
{
    public NSMutableAttributedString()
    {
    }

    public void Append(NSAttributedString attrString) => Value += attrString.Value;

    /// <summary>Nothing draws here, so an attribute changes nothing.</summary>
    public void AddAttribute(NSString attributeName, NSObject value, NSRange range)
    {
    }
}
