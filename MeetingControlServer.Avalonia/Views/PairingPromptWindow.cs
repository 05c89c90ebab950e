/*
 * Shows a topmost window naming the requesting device and answers yes or no through Result. The
 * Allow and Deny buttons, a one-second timer that denies once the deadline passes, and the
 * window's Closed event all complete the same task. Whichever of these happens first decides the
 * answer, and later ones are ignored.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace MeetingControlServer.Avalonia.Views;

/// <summary>
/// The desktop confirmation for an incoming pairing.
///
/// The request is denied automatically when the countdown runs out or the window is closed.
/// </summary>
public sealed class PairingPromptWindow : Window
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result does not run inside the click or
    /// Close call that completes it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result =
        new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly DispatcherTimer _countdown;
    private readonly TextBlock _countdownText;
    /// <summary>
    /// Each tick recomputes the remaining time from this fixed deadline, so late timer ticks do not
    /// stretch the timeout.
    /// </summary>
    private DateTime _deadlineUtc;

    public PairingPromptWindow(string deviceName, string deviceType, TimeSpan timeout)
    {
        Title = "Live Companion Desktop";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Blank names get a placeholder, and long names are cut to 60 characters so the layout
        // stays bounded.
        var device = Shorten(string.IsNullOrWhiteSpace(deviceName) ? "An unnamed device" : deviceName.Trim(), 60);
        _deadlineUtc = DateTime.UtcNow + timeout;
        _countdownText = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(0, 12, 0, 0) };

        var deny = new Button { Content = "Deny", IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        var allow = new Button { Content = "Allow", MinWidth = 90, Margin = new Thickness(10, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        deny.Click += (_, _) => Finish(false);
        allow.Click += (_, _) => Finish(true);

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = "Allow this phone to connect?", FontSize = 16, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 10) },
                new TextBlock { Text = device, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = "It will be able to mute your microphone and speaker, take screenshots and record this screen. " +
                           "Allow only a phone you own that just scanned this computer's QR code.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0)
                },
                _countdownText,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0),
                    Children = { deny, allow }
                }
            }
        };

        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) => UpdateCountdown();
        // Called once before the timer starts so the text is already filled when the window first
        // appears, not a second later.
        UpdateCountdown();
        _countdown.Start();

        // Handles closing from the window frame. The timer stops, and the answer becomes false
        // unless Finish already set one.
        Closed += (_, _) =>
        {
            _countdown.Stop();
            _result.TrySetResult(false);
        };
    }

    public Task<bool> Result => _result.Task;

    private void UpdateCountdown()
    {
        // Rounded up, so 29.4 s left shows 30, and the request is denied only when no part of a
        // second remains.
        var remaining = (int)Math.Ceiling((_deadlineUtc - DateTime.UtcNow).TotalSeconds);
        if (remaining <= 0)
        {
            Finish(false);
        }
        else
        {
            _countdownText.Text = $"Denies automatically in {remaining} s.";
        }
    }

    private void Finish(bool allowed)
    {
        // The result is set before Close, so the Closed handler that Close triggers finds the task
        // done and cannot overwrite Allow with false.
        _result.TrySetResult(allowed);
        Close();
    }

    /// <summary>
    /// The result keeps max characters in total: a 75-character name becomes its first 59
    /// characters plus an ellipsis, 60 in all.
    /// </summary>
    private static string Shorten(string s, int max) => s.Length > max ? s.Substring(0, max - 1) + "…" : s;
}
