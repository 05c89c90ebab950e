/*
 * Loads the window's markup and, once loaded, passes the window to its view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeetingControlServer.Avalonia.ViewModels;

namespace MeetingControlServer.Avalonia;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Does nothing if the data context is unset or of another type.
            if (DataContext is MainWindowViewModel vm)
                vm.SetParentWindow(this);
        };
    }
}
