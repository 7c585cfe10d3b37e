using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MultiServerSync.Core;
using MultiServerSync.Services;
using Wpf.Ui.Controls;

namespace MultiServerSync.Views.Dialogs;

/// <summary>Состояние одного из восьми шагов обновления.</summary>
public sealed class UpdateStep : ObservableObject
{
    StepState _state;

    public UpdateStep(string text) => Text = text;

    public string Text { get; }

    /// <summary>Состояние меняется в ходе обновления: значок, цвет и начертание считаются следом.</summary>
    public StepState State
    {
        get => _state;
        set
        {
            // Glyph, colour, weight and opacity are derived from State, so change notice is raised
            // for all of them only when State actually changes.
            if (Set(ref _state, value)) RaiseMany(nameof(Glyph), nameof(GlyphBrush), nameof(Weight), nameof(Opacity));
        }
    }

    public string Glyph => State switch
    {
        StepState.Running => "➜",
        StepState.Done    => "✓",
        StepState.Failed  => "✗",
        _                 => "○"
    };

    /// <summary>Цвет значка из тёмной или светлой темы.</summary>
    public Brush GlyphBrush => Application.Current.TryFindResource(State switch
    {
        StepState.Done    => "SystemFillColorSuccessBrush",
        StepState.Failed  => "SystemFillColorCriticalBrush",
        StepState.Running => "AccentTextFillColorPrimaryBrush",
        _                 => "TextFillColorTertiaryBrush"
    }) as Brush;

    /// <summary>
    /// Текущий шаг пишем толще остальных: когда всё выстроено в одну линию, именно по этому
    /// начертанию и видно, что происходит сейчас.
    /// </summary>
    public FontWeight Weight => State == StepState.Running
        ? FontWeights.SemiBold
        : FontWeights.Normal;

    /// <summary>Будущие шаги приглушены: список должен показывать, где мы сейчас.</summary>
    public double Opacity => State == StepState.Waiting ? 0.6 : 1;
}

/// <summary>
/// Обновление одним нажатием: скачать архив новой версии, распаковать во временную папку
/// Update рядом, закрыть программу, удалить старые файлы, поставить новые, удалить временную
/// папку и запустить заново.
///
/// Окно само доводит дело до проверенного архива; замену файлов после закрытия выполняет
/// UpdateService.ApplyAndRestart. UserData при обновлении не трогается.
/// </summary>
public partial class UpdateWindow
{
    readonly UpdateStep[] _steps =
    [
        new("Скачать архив с updates.example"),
        new("Распаковать во временную папку Update рядом с программой"),
        new("Проверить содержимое архива"),
        new("Закрыть программу"),
        new("Удалить старые Data и MultiServerSync.exe (UserData не трогается)"),
        new("Поставить новую версию"),
        new("Удалить временную папку Update"),
        new("Запустить программу заново")
    ];

    CancellationTokenSource? _cts;
    bool _busy;

    public UpdateWindow()
    {
        InitializeComponent();
        StepList.ItemsSource = _steps;

        Closing += OnClosingWindow;
        ShowRelease();

        // With no known release, the check starts once the window is shown, so its progress is
        // visible in this window.
        if (UpdateService.Available == null)
            Loaded += async (_, _) => await CheckAsync();
    }

    public static void Open(Window owner)
    {
        var window = new UpdateWindow { Owner = owner };
        window.ShowDialog();
    }

    void ShowRelease()
    {
        var release = UpdateService.Available;

        if (release == null)
        {
            HeadText.Text = "Проверка обновлений";
            SubText.Text = "Установлена версия " + AppVersion.Details + ".";
            UpdateButton.IsEnabled = false;
        }
        else
        {
            HeadText.Text = "Доступна версия " + release.Caption;
            SubText.Text = "Установлена " + AppVersion.Details
                + ". Программа закроется, обновится и откроется заново. Серверы, вкладки и настройки останутся.";

            // A check can finish while an update runs; the button stays disabled while busy.
            UpdateButton.IsEnabled = !_busy;
            UpdateButton.Content = "Обновить до " + release.Version;
        }
    }

    async Task CheckAsync()
    {
        SetBusy(true);
        try
        {
            await UpdateService.CheckAsync(new Progress<UpdateProgress>(Show));
        }
        catch (Exception exc)
        {
            // Сбой проверки показываем, а не проглатываем.
            Show(new UpdateProgress(UpdateStage.Failed, "Проверить не удалось: " + exc.Message));
        }
        finally
        {
            SetBusy(false);
            ShowRelease();
        }
    }

    async void OnUpdate(object sender, RoutedEventArgs e)
    {
        // Guards against a second click while running and against a release that disappeared after
        // a failed check.
        if (_busy || UpdateService.Available is not { } release) return;

        // Resets marks from an earlier failed attempt before starting again.
        foreach (var step in _steps) step.State = StepState.Waiting;

        // Created before SetBusy so the close button shows "Отмена" for this run.
        _cts = new CancellationTokenSource();
        SetBusy(true);

        try
        {
            await UpdateService.DownloadAndStageAsync(release, new Progress<UpdateProgress>(Show), _cts.Token);

            // Остальные шаги идут уже после закрытия программы.
            Mark(3);
            Show(new UpdateProgress(UpdateStage.Ready,
                "Всё скачано и проверено. Закрываем программу — установку продолжит лаунчер.", 100));

            // Short pause so the final message is readable before the program closes; a cancel
            // during it still stops the update.
            await Task.Delay(900, _cts.Token);

            // The token is dropped before ApplyAndRestart so Closing no longer cancels and keeps
            // the window open while the program shuts down.
            _cts.Dispose();
            _cts = null;

            UpdateService.ApplyAndRestart();
        }
        catch (OperationCanceledException)
        {
            // Сама программа ещё не тронута: убираем временную папку.
            Fail("Обновление отменено. Временная папка удалена, программа не менялась.");
            // Both failure paths clear the temporary folder; the installed files have not been
            // touched at this point.
            UpdateService.ClearTemp();
            AppLog.Info("Обновление отменено.");
        }
        catch (Exception exc)
        {
            Fail("Не получилось: " + exc.Message + " Программа не менялась.");
            UpdateService.ClearTemp();
            AppLog.Error("Обновление не удалось: " + exc.Message);
        }
        finally
        {
            // Disposes the token if the run ended by error or cancel; on success it is already
            // null.
            _cts?.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>Шаги до <paramref name="index"/> сделаны, на нём идёт, остальные ещё ждут.</summary>
    void Mark(int index)
    {
        for (var i = 0; i < _steps.Length; i++)
            _steps[i].State = i < index ? StepState.Done : i == index ? StepState.Running : StepState.Waiting;
    }

    void Fail(string text)
    {
        // Only the step in progress is marked failed; finished steps keep their check mark.
        foreach (var step in _steps)
            if (step.State == StepState.Running) step.State = StepState.Failed;

        Show(new UpdateProgress(UpdateStage.Failed, text));
    }

    void Show(UpdateProgress progress)
    {
        switch (progress.Stage)
        {
            // Progress stages advance the step marks; other stages change only the text and bar.
            case UpdateStage.Downloading: Mark(0); break;
            case UpdateStage.Unpacking:   Mark(1); break;
            case UpdateStage.Staging:     Mark(2); break;
        }

        StageText.Text = progress.Text;

        if (progress.Percent is { } percent)
        {
            Bar.IsIndeterminate = false;
            Bar.Value = percent;
        }
        else
        {
            // Without a percent, only checking and staging spin; other stages show an empty bar.
            Bar.IsIndeterminate = progress.Stage is UpdateStage.Checking or UpdateStage.Staging;
            Bar.Value = 0;
        }

        // После «Готово», сбоя или отмены крутилка не нужна.
        if (progress.Stage is UpdateStage.Ready or UpdateStage.Failed or UpdateStage.Cancelled)
            Bar.IsIndeterminate = false;
    }

    void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateButton.IsEnabled = !busy && UpdateService.Available != null;
        // Reads "Отмена" only during download, when there is a token to cancel; during a check it
        // stays "Закрыть".
        CloseButton.Content = busy && _cts != null ? "Отмена" : "Закрыть";
    }

    void OnClose(object sender, RoutedEventArgs e)
    {
        // Во время загрузки кнопка закрытия становится «Отменой»: нажатие отменяет загрузку.
        if (_cts != null) _cts.Cancel();
        else Close();
    }

    void OnClosingWindow(object? sender, CancelEventArgs e)
    {
        // Во время загрузки попытка закрыть окно отменяет её, окно остаётся открытым.
        if (_cts != null)
        {
            _cts.Cancel();
            // Cancelling the close keeps the window up to show the cancel result and clear the
            // temporary folder.
            e.Cancel = true;
        }
    }
}
