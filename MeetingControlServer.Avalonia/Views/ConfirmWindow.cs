/*
 * Builds a small fixed-width modal dialog in code and offers two static entry points: a notice
 * with a single button, and a two-button confirmation. Both create the window through the private
 * constructor and await ShowDialog on the owner. AskAsync then reads _confirmed, which only the
 * confirm button's handler sets, so every other way of closing yields false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace MeetingControlServer.Avalonia.Views;

/// <summary>
/// Small modal window used for confirmation/info prompts.
/// </summary>
public sealed class ConfirmWindow : Window
{
    public static async Task InformAsync(Window owner, string message)
    {
        // A null confirm text hides the second button and relabels the cancel button to OK. The
        // initializer runs after the constructor, so 460 replaces its width of 380.
        var w = new ConfirmWindow(message, confirmText: null, cancelText: "Cancel") { Width = 460 };
        await w.ShowDialog(owner);
    }

    private ConfirmWindow(string message, string? confirmText, string cancelText = "Cancel", bool confirmIsDefault = false)
    {
        Title = "Live Companion Desktop";
        Width = 380;
        // Width stays fixed while the height follows the wrapped message.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Enter presses this button unless confirmIsDefault is true. IsCancel maps Escape to it,
        // and it closes without setting _confirmed.
        var cancelBtn = new Button { Content = confirmText == null ? "OK" : cancelText, IsCancel = true, IsDefault = !confirmIsDefault, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancelBtn.Click += (_, _) => Close();
        var okBtn = new Button { Content = confirmText, IsDefault = confirmIsDefault, MinWidth = 90, Margin = new Thickness(10, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        okBtn.Click += (_, _) => { _confirmed = true; Close(); };
        // With no confirm text, OK is the only visible choice.
        okBtn.IsVisible = confirmText != null;

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0),
                    Children = { cancelBtn, okBtn }
                }
            }
        };
    }

    private bool _confirmed;

    /// <summary>Shows a yes/no prompt. Returns true if confirmed.</summary>
    public static async Task<bool> AskAsync(Window owner, string message, string confirmText, string cancelText = "Cancel", bool confirmIsDefault = false)
    {
        var w = new ConfirmWindow(message, confirmText, cancelText, confirmIsDefault);
        await w.ShowDialog(owner);
        return w._confirmed;
    }
}
