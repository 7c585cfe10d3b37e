using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MultiServerSync.Core;
using MultiServerSync.Services;

namespace MultiServerSync.Views.Dialogs;

/// <summary>
/// Доска всех вкладок: все рабочие столы кирпичиками. Поиск идёт по названию вкладки и по её серверам.
///
/// Доска смотрит на тот же список рабочих столов программы: вкладка создана, закрыта или
/// переименована — доска узнаёт об этом сама.
///
/// Единственный экземпляр на программу: второй щелчок по кнопке поднимает уже открытое окно
/// вместо того, чтобы ставить вторую доску.
///
/// Размер доски хранится в AppSettings: это настройка рабочего места, одна на программу.
/// </summary>
public partial class TabBoardWindow
{
    // Одна доска на программу. static, не поле окна: окно создаётся заново на каждое открытие,
    // а проверка «уже открыто?» должна это переживать.
    static TabBoardWindow? _open;

    readonly ListCollectionView _view;
    string _filter = string.Empty;

    // Конструктор закрытый: держится единственный экземпляр, и создаётся он только отсюда.
    TabBoardWindow()
    {
        InitializeComponent();

        // Последний размер доски. Берём его до первого показа: иначе окно мелькало бы
        // стандартным размером.
        var settings = AppState.Current.Settings;
        // Saved size is clamped to the minimum and the work area, so a size saved on a larger
        // monitor, or a NaN, still fits the screen.
        Width  = Clamp(settings.BoardWidth,  MinWidth,  SystemParameters.WorkArea.Width);
        Height = Clamp(settings.BoardHeight, MinHeight, SystemParameters.WorkArea.Height);

        // The view wraps the program's own workspace list, so added, removed or renamed tabs reach
        // the board without copying.
        _view = new ListCollectionView(AppState.Current.Workspaces);
        // The filter reads _filter at call time, so changing the text needs an explicit Refresh.
        _view.Filter = o => o is Workspace workspace && Match(workspace);

        Board.ItemsSource = _view;
        // The source list is watched, not the view: a filtered view raises nothing for a tab it
        // hides, yet the total changes. Detached on close, as the list outlives the board.
        NotifyCollectionChangedEventHandler recount = (_, _) => { UpdateCount(); };
        AppState.Current.Workspaces.CollectionChanged += recount;
        Closed += (_, _) => AppState.Current.Workspaces.CollectionChanged -= recount;
        UpdateCount();

        // Esc закрывает доску, Ctrl+T добавляет вкладку, Ctrl+F ставит курсор в поиск.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => Close()), Key.Escape, ModifierKeys.None));
        // Ctrl+T goes through the same AddTab as the button, so it also clears the filter.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => AddTab()), Key.T, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => FilterBox.Focus()), Key.F, ModifierKeys.Control));

        Closing += OnClosing;
    }

    /// <summary>Открыть доску или поднять уже открытую.</summary>
    public static void Open(Window owner)
    {
        // Single instance: a second Open restores a minimized board and brings it forward instead
        // of creating another.
        if (_open != null)
        {
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            AppLog.Info("Доска вкладок уже открыта — поднимаем её.");
            return;
        }

        // Доска модальной не делается, но привязка к главному окну держит их вместе.
        _open = new TabBoardWindow { Owner = owner };
        // Clearing the static slot on Closed is what lets the next Open create a fresh board.
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        AppLog.Info($"Доска вкладок открыта: {_open.Width:0}×{_open.Height:0}, вкладок {AppState.Current.Workspaces.Count}.");
    }

    /// <summary>Показывать ли вкладку в соответствии с фильтром.</summary>
    bool Match(Workspace workspace)
    {
        // An empty (trimmed) filter shows every tab.
        if (_filter.Length == 0) return true;

        // Название и любой сервер на вкладке: искать хочется и по названию, и по набору.
        if (workspace.Title.Contains(_filter, StringComparison.OrdinalIgnoreCase)) return true;
        // Both copy and command targets are searched; a tab matches if any server's Display
        // contains the text, case ignored.
        return workspace.CopyTargets.Concat(workspace.CommandTargets)
                        .Any(s => s.Display.Contains(_filter, StringComparison.OrdinalIgnoreCase));
    }

    void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        _filter = FilterBox.Text.Trim();

        _view.Refresh();
        UpdateCount();
    }

    void UpdateCount()
    {
        var total = AppState.Current.Workspaces.Count;
        // Shows "вкладок: N" when nothing is hidden, otherwise "показано: 3 из 10".
        CountText.Text = _view.Count == total
            ? $"вкладок: {total}"
            : $"показано: {_view.Count} из {total}";
    }

    void OnBrickClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Workspace workspace })
            AppState.Current.ActiveWorkspace = workspace;
    }

    // «+ Новая вкладка» над доской; новая вкладка сразу становится активной.
    void OnAddTab(object sender, RoutedEventArgs e) => AddTab();

    void AddTab()
    {
        var workspace = AppState.Current.AddWorkspace();
        AppState.Current.ActiveWorkspace = workspace;

        // A new tab usually has no servers and a default title, so an active filter would hide it;
        // the filter is cleared to show it.
        if (_filter.Length > 0) FilterBox.Text = string.Empty;
    }

    void OnCloseTab(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // иначе клик по × проваливался бы в подложку кирпичика и открывал вкладку

        if (sender is FrameworkElement { DataContext: Workspace workspace })
        {
            AppState.Current.RemoveWorkspace(workspace);
            // Recounted here as well as on CollectionChanged, so the total is current right after
            // removal.
            UpdateCount();
        }
    }

    void OnRenameTab(object sender, RoutedEventArgs e)
    {
        // Stops the click from reaching the brick behind, which would also make this tab active.
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: Workspace workspace }) return;

        var dialog = new InputDialog("Название вкладки", "Как назвать эту вкладку:", workspace.Title) { Owner = this };
        // A blank or cancelled answer leaves the title unchanged.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.Value))
            workspace.Title = dialog.Value; // INotifyPropertyChanged обновляет и полоску вкладок, и доску
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        // Сохраняем именно обычный (restore) размер: если доску закрыли, растянув на весь
        // экран или свернув, в следующий раз она всё равно откроется в человеческом размере,
        // а не во весь монитор.
        var settings     = AppState.Current.Settings;
        // RestoreBounds holds the normal size while maximized or minimized; Width and Height there
        // would be the maximized size.
        var restoreSize  = WindowState == WindowState.Normal
            ? new Size(Width, Height)
            : new Size(RestoreBounds.Width, RestoreBounds.Height);

        settings.BoardWidth  = Clamp(restoreSize.Width,  MinWidth,  SystemParameters.WorkArea.Width);
        settings.BoardHeight = Clamp(restoreSize.Height, MinHeight, SystemParameters.WorkArea.Height);

        AppState.Current.SaveSettings();
    }

    static double Clamp(double value, double min, double max)
        => double.IsNaN(value) || value < min ? min : value > max ? max : value;
}
