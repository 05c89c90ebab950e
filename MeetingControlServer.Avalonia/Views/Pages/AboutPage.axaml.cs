/*
 * Code-behind for the about page; its only work is loading the paired markup layout.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace MeetingControlServer.Avalonia.Views.Pages;

public partial class AboutPage : UserControl
{
    public AboutPage()
    {
        // Builds the controls from the markup; without it the page shows nothing.
        InitializeComponent();
    }
}
