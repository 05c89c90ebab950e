/*
 * Creates the status page control, loading its layout and bindings from its markup.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace MeetingControlServer.Avalonia.Views.Pages;

public partial class StatusPage : UserControl
{
    public StatusPage()
    {
        InitializeComponent();
    }
}
