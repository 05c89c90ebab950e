/*
 * Code-behind for the settings page, whose controls and bindings are declared in the paired XAML.
 */
using Avalonia.Controls;

namespace MeetingControlServer.Avalonia.Views.Pages;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        // Builds the controls from the XAML; their bindings resolve against this control's
        // DataContext.
        this.InitializeComponent();
    }
}
