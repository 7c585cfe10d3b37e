/*
 * Shows an eight-step install list with a status line and progress bar, runs the supplied work
 * delegate on a background thread once the window has rendered, and refuses to close until that
 * delegate returns. Step, Progress and Fail can be called from any thread because each goes
 * through Ui. On success the window sets Succeeded and closes itself. On an exception it marks the
 * running step Failed and shows the button that closes the window.
 */
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace MultiServerSync.Launcher;

/// <summary>
/// Окно установки обновления: весь этап на виду — от шага к шагу, со строкой
/// статуса и полоской прогресса. Работа идёт на фоновом потоке; окно только
/// перерисовывает прогресс. Закрыть его нельзя, пока работа не завершена.
/// </summary>
public partial class InstallWindow : FluentWindow
{
    /// <summary>
    /// Receives this window so it can report steps; its bool result decides whether the window
    /// closes on its own.
    /// </summary>
    private readonly Func<InstallWindow, bool> _work;

    private readonly InstallStep[] _steps =
    [
        new("Скачать архив с updates.example"),
        new("Распаковать во временную папку Update рядом с программой"),
        new("Проверить содержимое архива"),
        new("Закрыть программу"),
        new("Удалить старые Data и MultiServerSync.exe (UserData не трогается)"),
        new("Поставить новую версию"),
        new("Удалить временную папку Update"),
        new("Запустить программу заново"),
    ];

    /// <summary>
    /// Written on the worker thread and read on the UI thread by Closing and OnRun.
    /// </summary>
    private volatile bool _working = true;

    public InstallWindow(Func<InstallWindow, bool> work)
    {
        InitializeComponent();
        _work = work;
        StepList.ItemsSource = _steps;
        // Marks indices 0–2 Done and 3 Running, which puts the bar at 3 * 100 / 8 = 37.5.
        Step(3);  // первые три шага — уже за плечами

        ContentRendered += (_, _) => Task.Run(Run);
        Closing += (_, e) => e.Cancel = _working;
    }

    /// <summary>Обновление установлено: окно закрывается, программа запускается.</summary>
    public bool Succeeded { get; private set; }

    private void Run()
    {
        bool ok;
        try
        {
            ok = _work(this);
        }
        catch (Exception ex)
        {
            Fail("Обновление не установилось: " + ex.Message);
            ok = false;
        }
        // Cleared before Close, otherwise the Closing handler would cancel the close.
        _working = false;
        if (ok)
        {
            Succeeded = true;
            Ui(Close);
        }
    }

    public void Step(int index, string? status = null) => Ui(() =>
    {
        for (int i = 0; i < _steps.Length; i++)
            _steps[i].State = i < index ? StepState.Done : i == index ? StepState.Running : StepState.Waiting;
        if (status is not null) StageText.Text = status;
        Bar.IsIndeterminate = false;
        Bar.Value = index * 100.0 / _steps.Length;
    });

    public void Progress(string status, double? percent = null) => Ui(() =>
    {
        StageText.Text = status;
        if (percent is { } p)
        {
            Bar.IsIndeterminate = false;
            Bar.Value = p;
        }
        else
        {
            Bar.IsIndeterminate = true;
        }
    });

    public void Fail(string reason) => Ui(() =>
    {
        foreach (var step in _steps)
        {
            if (step.State == StepState.Running) step.State = StepState.Failed;
        }
        StageText.Text = reason;
        // If the resource is missing, the current brush stays.
        StageText.Foreground = (Application.Current.TryFindResource("SystemFillColorCriticalBrush") as Brush)
                               ?? StageText.Foreground;
        Bar.IsIndeterminate = false;
        Bar.Value = 0;
        RunButton.Visibility = Visibility.Visible;
        RunButton.Focus();
    });

    private void OnRun(object sender, RoutedEventArgs e)
    {
        if (!_working) Close();
    }

    private void Ui(Action action)
    {
        // BeginInvoke does not block the background caller.
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(action);
    }
}

public enum StepState { Waiting, Running, Done, Failed }
