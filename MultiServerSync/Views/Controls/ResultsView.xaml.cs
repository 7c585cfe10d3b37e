/*
 * Runs the results panel for whatever OperationBatch is the DataContext. It keeps a grid row
 * selected once results exist and passes the selection to the separate output window. It swaps the
 * panel's output box for a hint while that window is open. Its buttons act on the batch or the
 * selected result and report to the user through AppLog.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using MultiServerSync.Models;
using MultiServerSync.Services;
using MultiServerSync.Views.Dialogs;
using Wpf.Ui.Controls;

namespace MultiServerSync.Views.Controls;

public partial class ResultsView : UserControl
{
    public ResultsView()
    {
        InitializeComponent();
        // The handler moves the Results.CollectionChanged subscription from the old batch to the
        // new one, so a replaced batch no longer drives this grid.
        DataContextChanged += OnDataContextChanged;

        // Сортировка таблицы сохраняется.
        GridSort.Keep(ResultsGrid, "results");

        // Панель следит, открыт ли вывод в отдельном окне. The event is static, so the handler
        // lives only while the view is loaded: detached on unload, attached again on load.
        Loaded += (_, _) => { OutputWindow.OpenChanged -= ApplyDetachState; OutputWindow.OpenChanged += ApplyDetachState; ApplyDetachState(); };
        Unloaded += (_, _) => OutputWindow.OpenChanged -= ApplyDetachState;
        // Applied once here as well, so the panel already matches the window's state before the
        // first Loaded.
        ApplyDetachState();
    }

    private OperationBatch? Batch => DataContext as OperationBatch;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is OperationBatch oldBatch)
            oldBatch.Results.CollectionChanged -= OnResultsChanged;
        // Called with null when the new DataContext is not a batch.
        OutputWindow.TrackBatch(e.NewValue as OperationBatch);     // вывод окна — того же батча, что и панель

        if (e.NewValue is OperationBatch batch)
        {
            batch.Results.CollectionChanged += OnResultsChanged;
            // Deferred through the dispatcher so the selection is made after the grid has picked
            // up the new items.
            if (batch.Results.Count > 0)
                Dispatcher.BeginInvoke(() =>
                {
                    // Checked again inside the callback because the DataContext or the selection
                    // may have changed before it runs.
                    if (ResultsGrid.SelectedItem is null && DataContext == batch && batch.Results.Count > 0)
                        ResultsGrid.SelectedItem = batch.Results[0];   // первая строка выбирается сразу
                });
        }
    }

    private void OnResultsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Runs on every change to the collection but selects only while nothing is selected, so
        // the user's own choice of row is never overridden.
        if (ResultsGrid.SelectedItem is null && Batch?.Results is { Count: > 0 })
            ResultsGrid.SelectedItem = Batch.Results[0];   // первая строка выбирается сразу, а не после клика
    }

    /// <summary>Отдельное окно вывода показывает выбранный сервер.</summary>
    private void OnResultPicked(object sender, SelectionChangedEventArgs e)
        => OutputWindow.Track(ResultsGrid.SelectedItem as OperationResult);

    /// <summary>Очищает вывод выбранного сервера.</summary>
    private void OnClearOutput(object sender, RoutedEventArgs e)
    {
        if (ResultsGrid.SelectedItem is not OperationResult result)
        {
            AppLog.Warn("Сначала выберите сервер в таблице слева — очищается вывод выбранного.");
            return;
        }

        // Empty output is reported at Info level and ClearOutput is not called.
        if (result.Output.Length == 0)
        {
            AppLog.Info($"У сервера {result.Title} вывода и так нет.");
            return;
        }

        result.ClearOutput();
        AppLog.Info($"Вывод очищен: {result.Title}.");
    }

    /// <summary>Закрывает отдельное окно вывода или открывает его с выбранной строкой.</summary>
    private void OnDetach(object sender, RoutedEventArgs e)
    {
        // One button toggles: it closes the window when open; otherwise it opens one on the
        // current batch and selected row, which may be null.
        if (OutputWindow.IsOpen) { OutputWindow.CloseIfOpen(); return; }
        OutputWindow.Open(Window.GetWindow(this), Batch, ResultsGrid.SelectedItem as OperationResult);
    }

    /// <summary>Пока открыто отдельное окно, вывод в панели скрыт и вместо него показана подсказка.</summary>
    private void ApplyDetachState()
    {
        var open = OutputWindow.IsOpen;
        OutputBox.Visibility    = open ? Visibility.Collapsed : Visibility.Visible;
        DetachedHint.Visibility = open ? Visibility.Visible   : Visibility.Collapsed;
        DetachIcon.Symbol       = open ? SymbolRegular.OpenOff24 : SymbolRegular.Open24;
        DetachButton.ToolTip    = open ? "Вернуть вывод в панель — отдельное окно закроется"
                                       : "Открыть вывод в отдельном окне";
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Batch?.Cancel();
    }

    private async void OnInterrupt(object sender, RoutedEventArgs e)
    {
        if (Batch is { } batch) await batch.InterruptAsync();
    }

    private async void OnKill(object sender, RoutedEventArgs e)
    {
        if (Batch is { } batch) await batch.KillAsync();
    }

    private void OnCopyAll(object sender, RoutedEventArgs e)
    {
        // Covers both a missing batch and a batch with zero results.
        if (Batch is not { Results.Count: > 0 } batch)
        {
            AppLog.Warn("Копировать нечего — результатов пока нет.");
            return;
        }

        var transcript = batch.BuildTranscript();
        // Success is logged only when the copy reports true. The line count is the number of
        // '\n'-separated pieces of the transcript.
        if (ClipboardText.Copy(transcript))
            AppLog.Success($"Вывод скопирован в буфер обмена: серверов {batch.Results.Count}, " +
                           $"строк {transcript.Split('\n').Length}.");
    }

    private void OnCopyOne(object sender, RoutedEventArgs e)
    {
        if (ResultsGrid.SelectedItem is not OperationResult result)
        {
            AppLog.Warn("Сначала выберите сервер в таблице слева.");
            return;
        }

        // TrimEnd makes whitespace-only output count as empty, and exactly one newline is added
        // back when copying.
        var text = result.Output.TrimEnd();
        if (text.Length == 0)
        {
            AppLog.Warn($"У сервера {result.Title} вывода пока нет.");
            return;
        }

        if (ClipboardText.Copy(text + Environment.NewLine))
            AppLog.Success($"Вывод скопирован: {result.Title}.");
    }

    private async void OnRetry(object sender, RoutedEventArgs e)
    {
        if (Batch is not { } batch) return;
        // The parallel limit is read from the current settings at click time, not from the one the
        // batch first ran with.
        await batch.RetryFailedAsync(AppState.Current.Settings.MaxParallel);
    }
}
