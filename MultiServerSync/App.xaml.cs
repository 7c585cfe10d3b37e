/*
 * Runs the WPF app as a single instance, so a second launch only asks the running copy for a new
 * tab and then shuts down. The first copy hooks error logging and loads shared state. It logs
 * startup details and starts restoring folder icons in the background. It then shows the main
 * window, begins listening for later launches and checks for updates. On exit it saves state only
 * when workspaces exist.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using MultiServerSync.Core;
using MultiServerSync.Services;
using MultiServerSync.Views;

namespace MultiServerSync;

/// <summary>Точка входа WPF-приложения.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Вторая копия программы не стартует: её задача — запросить новую вкладку
        if (!SingleInstance.TryBecomePrimary())
        {
            // A false result means the running copy did not take the request, so the user is told
            // to restart it.
            if (!SingleInstance.SignalNewTab())
            {
                MessageBox.Show("Программа уже запущена, но не отвечает на запрос новой вкладки.\n"
                    + "Закройте её через диспетчер задач и запустите заново.",
                    "MultiServerSync", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Returning here skips all setup below, including loading state.
            Shutdown();
            return;
        }

        // Необработанные ошибки записываются в журнал
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppLog.Error("Необработанная ошибка: " + (args.ExceptionObject as Exception)?.Message);

        base.OnStartup(e);
        // State must be loaded before MainWindow is built, because its constructor reads Settings
        // and subscribes to AppState events.
        AppState.Current.Load();
        AppLog.Info("Запуск. Версия " + AppVersion.Details + ".");
        AppLog.Info("Программа: " + AppPaths.DataDir);
        AppLog.Info("Настройки пользователя: " + AppPaths.UserDataDir);
        // Not awaited, so restoring icons does not delay showing the window.
        Task.Run(FolderIcons.Restore);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        // BeginInvoke queues the request on the window's Dispatcher, so
        // OpenWorkspaceFromNewInstance runs on the UI thread.
        SingleInstance.StartListener(() => window.Dispatcher.BeginInvoke(new Action(window.OpenWorkspaceFromNewInstance)));
        UpdateService.CheckOnStartupAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Если вторая копия не смогла стартовать, эта копия не должна затирать файлы первой
            if (AppState.Current.Workspaces.Count > 0)
            {
                AppState.Current.SaveAll();
                AppLog.Info("Выход.");
            }
        }
        catch { /* выход не должен прерваться */ }
        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("Ошибка интерфейса: " + e.Exception.Message);
        MessageBox.Show(e.Exception.ToString(), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after a UI error.
        e.Handled = true;
    }
}
