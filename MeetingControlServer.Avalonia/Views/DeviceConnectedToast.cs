/*
 * Shows a brief notice in the top-right corner of the primary screen, with a title and a device
 * name. The notice never takes focus and closes after a delay or on a click. The static _current
 * reference keeps one notice at a time: Show closes the previous notice before opening the next.
 * Each notice's Closed handler clears the reference only if it still points at that notice, so an
 * older notice closing late cannot clear a newer one. The position is computed in physical pixels
 * before showing, from the measured content width and the screen scaling.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace MeetingControlServer.Avalonia.Views;

/// <summary>
/// Small borderless always-on-top toast shown for ~4 s (by default) in the top-right corner of
/// the primary screen, naming a device. Click to dismiss early.
/// Only one toast shows at a time — showing a new one closes the previous.
/// </summary>
public sealed class DeviceConnectedToast : Window
{
    /// <summary>
    /// Refers to the most recently shown notice while it is open, and is null once that notice has
    /// closed.
    /// </summary>
    private static DeviceConnectedToast? _current;

    public static void CloseCurrent() => _current?.Close();

    public static void Show(string title, string deviceName, TimeSpan? duration = null)
    {
        _current?.Close();
        var toast = new DeviceConnectedToast(title, deviceName);
        _current = toast;
        toast.Closed += (_, _) => { if (_current == toast) _current = null; };

        toast.WindowStartupLocation = WindowStartupLocation.Manual;
        var screen = toast.Screens.Primary;
        // With no primary screen, Position is left unset.
        if (screen != null && toast.Content is Control content)
        {
            // Fit-to-content size, then pin the top-right corner with a small margin inside
            // the working area.
            content.Measure(Size.Infinity);
            var wa = screen.WorkingArea;
            var scale = screen.Scaling;
            // The measured width is in device-independent units and the working area is in pixels,
            // so the width is scaled. For example, a 240-unit body at scaling 1.5 is 360 pixels
            // wide; with the working area's right edge at 1920, the left edge lands at 1920 - 360
            // - 18 = 1542.
            var w = (int)Math.Ceiling(content.DesiredSize.Width * scale);
            toast.Position = new PixelPoint(
                wa.Right - w - (int)(12 * scale),
                wa.Y + (int)(8 * scale));
        }

        toast.Show();
        // The duration defaults to four seconds. The lambda captures this notice, so the timer
        // closes this notice and not whichever one is current when it fires.
        DispatcherTimer.RunOnce(() => toast.Close(), duration ?? TimeSpan.FromSeconds(4));
    }

    private DeviceConnectedToast(string title, string deviceName)
    {
        SystemDecorations = SystemDecorations.None;
        // Because the notice is not activated when shown, keyboard focus stays with the window the
        // user is working in.
        ShowActivated = false;
        ShowInTaskbar = false;
        Topmost = true;
        CanResize = false;
        // Sizing to content in both directions makes the window match the size that Show measured
        // for its position.
        SizeToContent = SizeToContent.WidthAndHeight;
        // Transparent background so the rounded dark Border beneath reads as the toast
        // rather than a rectangular window with a rounded inner box.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

        // Long device names are truncated with a trailing ellipsis.
        var label = deviceName.Length <= 40
            ? deviceName
            : deviceName.Substring(0, 39) + "…";
        // The label holds at most 40 characters: a 45-character name keeps its first 39 characters
        // plus the ellipsis. MinWidth stops short names from making a narrow notice.
        var body = new Border
        {
            Padding = new Thickness(14, 10),
            MinWidth = 220,
            // Nearly opaque dark fill.
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x20, 0x20, 0x22)),
            CornerRadius = new CornerRadius(10),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = title,
                        Foreground = Brushes.White,
                        FontWeight = FontWeight.Bold,
                    },
                    new TextBlock
                    {
                        Text = label,
                        Foreground = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
                        Margin = new Thickness(0, 2, 0, 0),
                    },
                },
            },
        };

        Content = body;
        // A press anywhere closes the notice, and its Closed handler then releases the static
        // reference.
        PointerPressed += (_, _) => Close();
    }
}
