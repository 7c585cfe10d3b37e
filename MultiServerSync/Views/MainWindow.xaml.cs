/*
 * Hosts a tab strip of workspaces and a bottom panel that switches between terminal output and the
 * log. The tab strip and AppState mirror each other: selecting a tab sets the active workspace,
 * and ActiveWorkspaceChanged pushes the selection back and scrolls to it. Tabs are added by
 * button, by Ctrl+T or by a request from a second launch. They are closed by button or Ctrl+W,
 * renamed through a dialog and reordered by dragging, and the main workspace cannot be dragged.
 * Window size and the bottom panel's height and visibility are read from Settings when the window
 * is built, then written back and saved on closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using MultiServerSync.Core;
using MultiServerSync.Models;
using MultiServerSync.Services;
using MultiServerSync.Views.Dialogs;
using MultiServerSync.Views.Pages;

namespace MultiServerSync.Views;

/// <summary>Главное окно: полоса вкладок, нижняя панель — журнал и вывод.</summary>
public partial class MainWindow : FluentWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // XAML bindings resolve against the window itself, reaching State and other members.
        DataContext = this;

        var settings = AppState.Current.Settings;
        Title = AppVersion.Caption;
        Bar.Title = AppVersion.Caption;
        Width = settings.WindowWidth;
        Height = settings.WindowHeight;

        ApplyTheme(settings.Theme);
        // GridLength throws on a negative height, hence the clamp; SetBottomVisible then replaces
        // this value in either case.
        BottomRow.Height = new GridLength(Math.Max(0, settings.LogPanelHeight));
        SetBottomVisible(settings.LogPanelVisible);

        // Запросы вывода и журнала открывают нижнюю панель
        AppState.Current.TerminalRequested += ShowTerminal;
        AppState.Current.LogRequested += ShowLog;

        // Горячие клавиши окна
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => ToggleBottom()), Key.F12, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => AddWorkspace()), Key.T, ModifierKeys.Control));
        // Ctrl+W follows the same path as the close button, passing the active workspace to
        // RemoveWorkspace.
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => State.RemoveWorkspace(State.ActiveWorkspace)), Key.W, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(_ => TabBoardWindow.Open(this)), Key.D, ModifierKeys.Control));

        // Активная вкладка может смениться не только кликом
        AppState.Current.ActiveWorkspaceChanged += workspace =>
        {
            // Setting SelectedItem re-enters OnTabSelected, which assigns the same workspace back
            // to ActiveWorkspace.
            TabStrip.SelectedItem = workspace;
            ScrollTabIntoView(workspace);
        };

        // The initial selection is synced once the window has loaded, and navigation then opens
        // ServersPage.
        Loaded += (_, _) => { TabStrip.SelectedItem = State.ActiveWorkspace; RootNavigation.Navigate(typeof(ServersPage)); };
        Closing += OnClosing;
        UpdateService.AvailableChanged += ShowUpdateButton;
        // Called once directly so that an update found before the window existed is still shown.
        ShowUpdateButton();
    }

    /// <summary>В заголовке — кнопка обновления, если доступна новая версия.</summary>
    private void ShowUpdateButton()
    {
        var release = UpdateService.Available;
        if (release != null)
        {
            UpdateAvailableButton.Content = "Обновление " + release.Version;
            UpdateAvailableButton.ToolTip = "Доступна версия " + release.Caption + ", установлена " + AppVersion.Version;
            UpdateAvailableButton.Visibility = Visibility.Visible;
        }
        else
        {
            UpdateAvailableButton.Visibility = Visibility.Collapsed;
        }
    }

    private void OnUpdateAvailableClick(object sender, RoutedEventArgs e)
        => UpdateWindow.Open(this);

    private void OnOpenProductPage(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/multiserversync/") { UseShellExecute = true });

    /// <summary>Двойной щелчок по пункту навигации возвращает активную вкладку на «Главная».</summary>
    private void OnNavItemMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            State.ActiveWorkspace = State.MainWorkspace;
        }
    }

    /// <summary>Общее состояние программы для привязок окна.</summary>
    public AppState State => AppState.Current;

    /// <summary>Выбор в полосе вкладок делает вкладку активной; пустой выбор возвращается к активной.</summary>
    private void OnTabSelected(object sender, SelectionChangedEventArgs e)
    {
        if (TabStrip.SelectedItem is Workspace workspace)
        {
            State.ActiveWorkspace = workspace;
        }
        else if (State.Workspaces.Count > 0)
        {
            // An empty selection, for example after a tab is removed, is replaced by the active
            // workspace; with no workspaces there is nothing to reselect.
            TabStrip.SelectedItem = State.ActiveWorkspace;
        }
    }

    /// <summary>Тема клиента (Default — системная, Light/Dark — принудительная).</summary>
    public static void ApplyTheme(string theme)
    {
        switch (theme)
        {
            case "Light": ApplicationThemeManager.Apply(ApplicationTheme.Light, WindowBackdropType.Mica); break;
            case "Dark": ApplicationThemeManager.Apply(ApplicationTheme.Dark, WindowBackdropType.Mica); break;
            // Any other value, including null, follows the system theme.
            default: ApplicationThemeManager.ApplySystemTheme(); break;
        }
    }

    /// <summary>Вторая копия просит в окне первой пустую вкладку и выходит: двойной клик по ярлыку видится как новый пуск экземпляра.</summary>
    public void OpenWorkspaceFromNewInstance()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Switching Topmost on and off brings the window to the front without leaving it pinned
        // above other windows.
        Topmost = true;
        Topmost = false;
        Focus();
        AddWorkspace();
    }

    private void AddWorkspace()
    {
        var workspace = State.AddWorkspace();
        State.ActiveWorkspace = workspace;
        ScrollTabIntoView(workspace);
    }

    /// <summary>Прокручивает полосу вкладок так, чтобы вкладка была видна.</summary>
    private void ScrollTabIntoView(Workspace workspace)
    {
        // Deferred to Loaded priority so that a just-added tab's container exists and is laid out
        // before it is measured. Example: with a container at left 300 and width 100, offset 0 and
        // viewport 250, right is 400, which exceeds 250, so the scroll goes to 400 - 250 + 8 =
        // 158.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (TabStrip.ItemContainerGenerator.ContainerFromItem(workspace) is not FrameworkElement container
                || !TabScroller.IsAncestorOf(container))
            {
                return;
            }
            // The position relative to the viewer is visible-area based; adding HorizontalOffset
            // converts it to content coordinates.
            var left = container.TransformToAncestor(TabScroller).Transform(new Point(0, 0)).X + TabScroller.HorizontalOffset;
            var right = left + container.ActualWidth;
            if (left < TabScroller.HorizontalOffset)
            {
                // The 8-pixel margin keeps the tab clear of the edge, and Math.Max stops the
                // offset going below zero.
                TabScroller.ScrollToHorizontalOffset(Math.Max(0, left - 8));
            }
            else if (right > TabScroller.HorizontalOffset + TabScroller.ViewportWidth)
            {
                TabScroller.ScrollToHorizontalOffset(right - TabScroller.ViewportWidth + 8);
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnAddTab(object sender, RoutedEventArgs e) => AddWorkspace();

    private void OnOpenBoard(object sender, RoutedEventArgs e) => TabBoardWindow.Open(this);

    private void OnToggleAllServers(object sender, RoutedEventArgs e)
        => State.ActiveWorkspace.ToggleAllServers();

    private void OnCloseTab(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click does not bubble on to tab strip handlers.
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: Workspace workspace })
        {
            State.RemoveWorkspace(workspace);
        }
    }

    private Point _dragStart;
    private Workspace? _dragCandidate;

    private void OnTabMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Reset on every press so that a candidate left over from an earlier press cannot start a
        // drag.
        _dragCandidate = null;
        // Positions are taken relative to the window root here and in OnTabMouseMove, so their
        // difference is consistent.
        _dragStart = e.GetPosition(null);
        if (e.OriginalSource is not DependencyObject source || FindAncestor<ButtonBase>(source) != null)
        {
            return; // кнопки на вкладке не начинают перетаскивание
        }
        // The main workspace is never a drag candidate.
        if (FindAncestor<ListBoxItem>(source)?.DataContext is Workspace workspace && !workspace.IsMain)
        {
            _dragCandidate = workspace;
        }
    }

    private void OnTabMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragCandidate is null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        var delta = e.GetPosition(null) - _dragStart;
        // A drag begins only once movement exceeds the system drag threshold on either axis.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        var workspace = _dragCandidate;
        // Cleared before DoDragDrop, which blocks until the drop ends, so further mouse moves
        // cannot start a second drag.
        _dragCandidate = null;
        DragDrop.DoDragDrop(TabStrip, new DataObject(typeof(Workspace), workspace), DragDropEffects.Move);
    }

    private void OnTabDragOver(object sender, DragEventArgs e)
    {
        // Only payloads carrying a Workspace are accepted as a move.
        e.Effects = e.Data.GetDataPresent(typeof(Workspace)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTabDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetData(typeof(Workspace)) is not Workspace dragged)
        {
            return;
        }
        // Target stays null when the drop point is not inside a tab, and that null is passed to
        // MoveWorkspace as is.
        var target = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as Workspace;
        if (State.MoveWorkspace(dragged, target))
        {
            TabStrip.SelectedItem = State.ActiveWorkspace;
        }
    }

    private void OnRenameTabClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: Workspace workspace })
        {
            Rename(workspace);
        }
    }

    private void OnRenameTab(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (FindAncestor<ButtonBase>(source) != null)
        {
            return; // двойной клик по «×» не должен открывать редактирование
        }
        if (FindAncestor<ListBoxItem>(source)?.DataContext is Workspace workspace)
        {
            Rename(workspace);
        }
    }

    private void Rename(Workspace workspace)
    {
        var dialog = new InputDialog("Название вкладки", "Как назвать эту вкладку:", workspace.Title) { Owner = this };
        // Cancelling, or entering an empty or whitespace-only name, leaves the title unchanged.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.Value))
        {
            workspace.Title = dialog.Value;
        }
    }

    /// <summary>Визуальное дерево, а не логическое: кнопка закрытия вложена в Template, логическое дерево её не видит.</summary>
    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node != null)
        {
            if (node is T typed)
            {
                return typed;
            }
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements, such
            // as text content, climb through the logical tree instead.
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        // Null means the root was reached without finding a match.
        return null;
    }

    /// <summary>
    /// Bound to F12.
    /// </summary>
    private void ToggleBottom() => SetBottomVisible(BottomPanel.Visibility != Visibility.Visible);

    private void SetBottomVisible(bool visible)
    {
        BottomPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        BottomSplitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible)
        {
            // Слишком низкая сохранённая высота заменяется высотой по умолчанию
            var saved = AppState.Current.Settings.LogPanelHeight;
            // Example: a saved height of 80 becomes 220, while a saved height of 300 is kept.
            BottomRow.Height = new GridLength(saved < 120 ? 220 : saved);
        }
        else
        {
            BottomRow.Height = new GridLength(0);
        }
    }

    private void ShowTerminal()
    {
        // The panel is opened only when hidden, because SetBottomVisible(true) resets the height
        // from Settings and would discard a height the user has just dragged.
        if (BottomPanel.Visibility != Visibility.Visible)
        {
            SetBottomVisible(true);
        }
        TerminalTab.IsChecked = true;
    }

    private void ShowLog()
    {
        if (BottomPanel.Visibility != Visibility.Visible)
        {
            SetBottomVisible(true);
        }
        JournalTab.IsChecked = true;
    }

    private void OnBottomTabChanged(object sender, RoutedEventArgs e)
    {
        if (Terminal == null || Log == null)
        {
            return; // событие может успеть до загрузки нижней панели
        }
        var terminal = TerminalTab.IsChecked == true;
        // Exactly one of the two views is visible at a time.
        Terminal.Visibility = terminal ? Visibility.Visible : Visibility.Collapsed;
        Log.Visibility = terminal ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var settings = AppState.Current.Settings;
        settings.WindowWidth = Width;
        settings.WindowHeight = Height;
        settings.LogPanelVisible = BottomPanel.Visibility == Visibility.Visible;
        // The height is recorded only while the panel is visible and taller than 40, so a
        // collapsed or squeezed panel keeps the previously saved height.
        if (settings.LogPanelVisible && BottomRow.ActualHeight > 40)
        {
            settings.LogPanelHeight = BottomRow.ActualHeight;
        }
        // App.OnExit also calls SaveAll when workspaces exist, so state is saved at both points.
        AppState.Current.SaveAll();
    }
}
