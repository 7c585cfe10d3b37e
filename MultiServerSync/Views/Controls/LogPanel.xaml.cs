using System;
using System.Windows;
using System.Windows.Controls;
using MultiServerSync.Core;
using MultiServerSync.Services;

namespace MultiServerSync.Views.Controls;

public partial class LogPanel : UserControl
{
    public LogPanel()
    {
        InitializeComponent();
        LogList.ItemsSource = AppLog.Entries;
        // AppLog is static, so its Written event would keep this panel alive and keep calling it
        // after unload unless the handler is detached here; it is attached again on each load.
        Loaded += (_, _) => { AppLog.Written -= OnWritten; AppLog.Written += OnWritten; };
        Unloaded += (_, _) => AppLog.Written -= OnWritten;
    }

    private void OnWritten(LogEntry _)
    {
        if (AutoScrollBox.IsChecked != true) return;
        // Deferred through the dispatcher so the scroll runs after the list has taken the new
        // entry.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Index 0 is treated as the newest entry.
            if (AppLog.Entries.Count > 0) LogList.ScrollIntoView(AppLog.Entries[0]);
        }));
    }

    private void OnClear(object sender, RoutedEventArgs e) => AppLog.Clear();

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(AppLog.ExportText());
            // Logged after the copy, so this line is not in the copied text.
            AppLog.Info("Журнал скопирован в буфер обмена.");
        }
        catch (Exception ex) { AppLog.Error("Не удалось скопировать журнал: " + ex.Message); }
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo { FileName = AppPaths.LogsDir, UseShellExecute = true });
    }
}
