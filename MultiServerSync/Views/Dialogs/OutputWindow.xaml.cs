using System.Windows;
using System.Windows.Input;
using MultiServerSync.Core;
using MultiServerSync.Models;
using MultiServerSync.Services;

namespace MultiServerSync.Views.Dialogs;

/// <summary>
/// Окно вывода — отдельное окно, в котором показывается вывод сервера,
/// выбранного в таблице главного окна, и которым можно прервать идущий пакет.
///
/// Окно не модальное и единственное на приложение.
/// </summary>
public partial class OutputWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// The single open instance, or null when none is open.
    /// </summary>
    private static OutputWindow? _open;

    private OutputWindow()
    {
        InitializeComponent();

        var settings = AppState.Current.Settings;
        // The saved size is kept between the minimum and the work area; NaN becomes the minimum.
        // On a 1920-wide work area a saved 5000 gives 1920.
        Width = Clamp(settings.OutputWidth, MinWidth, SystemParameters.WorkArea.Width);
        Height = Clamp(settings.OutputHeight, MinHeight, SystemParameters.WorkArea.Height);

        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Close()), Key.Escape, ModifierKeys.None));
        Closing += OnClosing;
    }

    /// <summary>Открыто ли окно.</summary>
    public static bool IsOpen => _open is not null;

    /// <summary>Сработает, когда окно открывают или закрывают.</summary>
    public static event Action? OpenChanged;

    /// <summary>
    /// Открывает окно (или выводит его на первый план, если оно уже открыто):
    /// поток результата показывается в нём вместо панели главного окна, а его
    /// состояние — в строке управления пакетом. Одно окно на приложение, оно не
    /// модальное — главное окно пользоваться не мешает.
    /// </summary>
    public static void Open(Window owner, OperationBatch batch, OperationResult result)
    {
        if (_open is not null)
        {
            // Restore from minimized first so the window actually shows when activated.
            if (_open.WindowState == WindowState.Minimized)
                _open.WindowState = WindowState.Normal;
            _open.ShowBatch(batch);
            _open.ShowResult(result);
            _open.Activate();
            return;
        }

        var window = new OutputWindow { Owner = owner };
        // Set before Show so that IsOpen is already true and a repeated Open reuses this window.
        _open = window;
        window.Closed += (_, _) =>
        {
            // Compare so that a stale window's Closed handler cannot clear a newer window.
            if (_open == window) _open = null;
            OpenChanged?.Invoke();
            AppLog.Info("Окно вывода закрыто — вывод вернулся в панель главного окна.");
        };
        window.ShowBatch(batch);
        window.ShowResult(result);
        window.Show();
        OpenChanged?.Invoke();
        AppLog.Info("Вывод открыт в отдельном окне.");
    }

    /// <summary>Закрывает окно, если оно открыто.</summary>
    public static void CloseIfOpen() => _open?.Close();

    /// <summary>Показывает в строке управления переданный пакет, если окно открыто.</summary>
    public static void TrackBatch(OperationBatch batch) => _open?.ShowBatch(batch);

    /// <summary>Показывает вывод переданного результата, если окно открыто.</summary>
    public static void Track(OperationResult result) => _open?.ShowResult(result);

    private void ShowResult(OperationResult result)
    {
        // Skipping the same result keeps the user's scroll position instead of jumping to the end
        // again.
        if (ReferenceEquals(DataContext, result)) return;
        DataContext = result;
        OutputBox.ScrollToEnd();
    }

    private void ShowBatch(OperationBatch batch) => StatusHost.DataContext = batch;

    private async void OnInterrupt(object sender, RoutedEventArgs e)
    {
        if (StatusHost.DataContext is OperationBatch batch)
            await batch.InterruptAsync();
    }

    private async void OnKill(object sender, RoutedEventArgs e)
    {
        if (StatusHost.DataContext is OperationBatch batch)
            await batch.KillAsync();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OperationResult result)
        {
            AppLog.Warn("Сначала выберите сервер в таблице главного окна.");
            return;
        }

        // Trailing whitespace is dropped, so whitespace-only output counts as empty; one newline
        // is appended so pasted text ends its last line.
        var text = result.Output.TrimEnd();
        if (text.Length == 0)
        {
            AppLog.Warn($"У сервера {result.Title} вывода пока нет.");
            return;
        }

        if (ClipboardText.Copy(text + Environment.NewLine))
            AppLog.Success($"Вывод скопирован: {result.Title}.");
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OperationResult result)
        {
            AppLog.Warn("Сначала выберите сервер в таблице главного окна.");
            return;
        }
        // Checks the untrimmed length, so whitespace-only output is still cleared, unlike in Copy.
        if (result.Output.Length == 0)
        {
            AppLog.Info($"У сервера {result.Title} вывода и так нет.");
            return;
        }
        result.ClearOutput();
        AppLog.Info($"Вывод очищен: {result.Title}.");
    }

    /// <summary>
    /// Запоминает размер окна, чтобы при следующем открытии окно было того же
    /// размера.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var settings = AppState.Current.Settings;
        // When maximized or minimized, Width and Height do not give the normal size; RestoreBounds
        // gives the size the window returns to.
        var size = WindowState == WindowState.Normal ? new Size(Width, Height) : new Size(RestoreBounds.Width, RestoreBounds.Height);
        settings.OutputWidth = Clamp(size.Width, MinWidth, SystemParameters.WorkArea.Width);
        settings.OutputHeight = Clamp(size.Height, MinHeight, SystemParameters.WorkArea.Height);
        AppState.Current.SaveSettings();
    }

    /// <summary>
    /// NaN is tested first because every comparison with NaN is false and would let it through:
    /// Clamp(NaN, 300, 1000) returns 300.
    /// </summary>
    private static double Clamp(double value, double min, double max) =>
        double.IsNaN(value) || value < min ? min : value > max ? max : value;
}
