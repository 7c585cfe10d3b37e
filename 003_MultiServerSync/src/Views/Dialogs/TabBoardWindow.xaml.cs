using System.Windows;
using System.Windows.Controls;
using MultiServerSync.Models;
using MultiServerSync.Services;
using Wpf.Ui.Controls;

namespace MultiServerSync.Views.Dialogs;

/// <summary>
/// One Results view across every workspace. Workspaces are separated by a tab
/// bar: a full row of tabs that overflows and scrolls horizontally rather than
/// wrapping into more rows. Each workspace keeps its own loaded tasks.
/// </summary>
public partial class TabBoardWindow : FluentWindow
{
    public static void Open(Window owner)
    {
        // Only one board window at a time; a second Open while it is showing does nothing.
        if (OpenedWindows.IsOpen<TabBoardWindow>()) return;
        new TabBoardWindow
        {
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        }.Show();
    }

    public TabBoardWindow() => InitializeComponent();
}
