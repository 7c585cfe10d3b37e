/*
 * Button handlers for the log panel: clear the shared AppLog, save the keep-log setting, open
 * today's log folder, open the update window, and hand off to the terminal.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

using MultiServerSync.Services;
using MultiServerSync.Views.Dialogs;

namespace MultiServerSync.Views.Controls;

public partial class LogPanel : UserControl
{
    private void ClearClick(object sender, RoutedEventArgs e)
    {
        AppLog.Clear();
    }

    private void KeepClick(object sender, RoutedEventArgs e)
    {
        // Settings are saved on every click, and the confirmation line is logged only while
        // KeepOutputLog is on.
        AppState.Current.SaveSettings();
        if (AppState.Current.KeepOutputLog)
            AppLog.Info("Keep every log to a file is on.");
    }

    private void OpenFolderClick(object sender, RoutedEventArgs e)
    {
        // The log is written to today's folder under Logs, so
        // "Show in folder" opens that day, not the top Logs
        // folder above the day folders.
        string day = Files.OutputLogsDay(DateTime.Now);
        // Nothing happens while today's folder does not exist; UseShellExecute opens the folder
        // with its shell handler.
        if (Directory.Exists(day))
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = day,
                    UseShellExecute = true,
                });
    }

    private void UpdateClick(object sender, RoutedEventArgs e)
    {
        // The owner falls back to the main window when this control has no window, and Open reuses
        // an update window that is already open.
        UpdateWindow.Open(Window.GetWindow(this) ?? MainWindow.Instance);
    }

    private void PictureClick(object sender, RoutedEventArgs e)
    {
        // Any KeepOurWindow on the main window is closed before the terminal is requested.
        if (MainWindow.Instance is { KeepOurWindow: not null } main)
            main.KeepOurWindow.Close();

        AppState.Current.RequestTerminal();
    }
}
