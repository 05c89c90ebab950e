/*
 * Shows the terms as a dialog over an owner window and reports whether the user agreed. ShowAsync
 * is the only entry point: it builds the window through the private constructor, awaits ShowDialog
 * and then reads _agreed. The Closing handler cancels every close until Decide has run, so the
 * dialog can end only through Quit or Agree and Continue. The notice sentence is rebuilt word by
 * word so the two link buttons sit inline where their phrases appeared.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MeetingControlServer.Avalonia.Services;

namespace MeetingControlServer.Avalonia.Views;

/// <summary>
/// The Terms of Use dialog.
///
/// There is no Cancel. The window cannot be closed until the user either quits or agrees.
/// </summary>
public sealed class TermsWindow : Window
{
    /// <summary>
    /// This flag is the gate for the Closing handler, and only Decide sets it.
    /// </summary>
    private bool _decided;
    private bool _agreed;

    private TermsWindow(string agreedVersion)
    {
        Title = "Live Companion Desktop";
        Width = 540;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Closing += (_, e) => { if (!_decided) e.Cancel = true; };

        var keyPoints = new StackPanel { Spacing = 10, Margin = new Thickness(0, 14, 0, 0) };
        foreach (var point in MeetingControl.Legal.TermsOfUse.KeyPoints)
        {
            keyPoints.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("18,*"),
                Children =
                {
                    new TextBlock { Text = "•", FontSize = 14 },
                    new TextBlock { Text = point, FontSize = 14, TextWrapping = TextWrapping.Wrap, [Grid.ColumnProperty] = 1 }
                }
            });
        }

        var termsLink = new HyperlinkButton { Content = "Terms of Use", Padding = new Thickness(0), FontSize = 14 };
        termsLink.Click += (_, _) => TestRun.Open("https://legal.example/terms.html");
        var privacyLink = new HyperlinkButton { Content = "Privacy Policy", Padding = new Thickness(0), FontSize = 14 };
        privacyLink.Click += (_, _) => TestRun.Open("https://legal.example/about.html");
        var notice = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 18, 0, 0)
        };
        // Both phrases must appear in this order in the notice to give three pieces. For text like
        // "Read the Terms of Use and Privacy Policy." the pieces are "Read the ", " and " and ".",
        // and each link button goes between two pieces.
        var parts = MeetingControl.Legal.TermsOfUse.NoticeFor(agreedVersion)
            .Split(new[] { "Terms of Use", "Privacy Policy" }, StringSplitOptions.None);
        // One TextBlock per word lets the WrapPanel break lines between words, as ordinary text
        // would.
        foreach (var word in parts[0].Split(' ')) AddWord(notice, word);
        notice.Children.Add(termsLink);
        foreach (var word in parts[1].Split(' ')) AddWord(notice, word);
        notice.Children.Add(privacyLink);
        foreach (var word in parts[2].Split(' ')) AddWord(notice, word);

        var quit = new Button { Content = "Quit", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        var agree = new Button { Content = "Agree and Continue", IsDefault = true, MinWidth = 150, Margin = new Thickness(10, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        quit.Click += (_, _) => Decide(false);
        agree.Click += (_, _) => Decide(true);

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 20),
            Children =
            {
                new TextBlock { Text = "Before you start", FontSize = 20, FontWeight = FontWeight.Bold },
                keyPoints,
                notice,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 20, 0, 0),
                    Children = { quit, agree }
                }
            }
        };
    }

    private static void AddWord(WrapPanel panel, string word)
    {
        // Leading, trailing or doubled spaces give empty strings from Split, and skipping them
        // avoids stray 4-pixel gaps.
        if (word.Length == 0) return;
        panel.Children.Add(new TextBlock { Text = word, FontSize = 14, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
    }

    private void Decide(bool agreed)
    {
        _agreed = agreed;
        // This flag must be set before Close, or the Closing handler would cancel this close too.
        _decided = true;
        Close();
    }

    public static async Task<bool> ShowAsync(Window owner, string agreedVersion)
    {
        var window = new TermsWindow(agreedVersion);
        await window.ShowDialog(owner);
        // Read only after the dialog has closed, this is false when Quit was chosen.
        return window._agreed;
    }
}
