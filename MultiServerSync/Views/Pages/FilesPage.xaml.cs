/*
 * Code-behind for the WPF page that lists files to transfer for whichever workspace tab is active.
 * The page's DataContext follows AppState's active workspace, so every handler acts on the current
 * tab through the Workspace property. Item info is refreshed when the page becomes visible, when
 * its window is reactivated, or on request. Buttons, drag-and-drop and the remote-path history box
 * forward their actions to the workspace, and copying can run in one tab or in all tabs together.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using MultiServerSync.Models;
using MultiServerSync.Services;

namespace MultiServerSync.Views.Pages;

public partial class FilesPage : Page
{
    /// <summary>
    /// Set on the first Loaded that finds a window, so Activated gets only one handler even if
    /// Loaded fires again.
    /// </summary>
    private bool _activationHooked;

    public FilesPage()
    {
        InitializeComponent();
        RemotePathBox.ItemsSource = AppState.Current.Settings.RemotePathHistory;

        // данные — во вкладке, которой они принадлежат; смена вкладки меняет DataContext
        DataContext = AppState.Current.ActiveWorkspace;
        // Rebinding on each change is what lets the handlers below reach the newly active tab.
        AppState.Current.ActiveWorkspaceChanged += workspace => DataContext = workspace;

        GridSort.Keep(ItemsGrid, "files");

        IsVisibleChanged += async (_, e) =>
        {
            if (!IsVisible) return;
            AppState.Current.Section = AppSection.Files;
            if (Workspace is { } workspace) await workspace.RefreshItemsInfoAsync();
        };

        // сведения о файлах перечитываем, когда окно снова активно
        Loaded += (_, _) =>
        {
            var window = Window.GetWindow(this);
            // Window.GetWindow returns null while the page is not in a window; the hook is retried
            // on a later Loaded.
            if (_activationHooked || window == null) return;
            _activationHooked = true;
            window.Activated += async (_, _) =>
            {
                if (IsVisible && Workspace is { } current)
                    await current.RefreshItemsInfoAsync();
            };
        };
    }

    /// <summary>
    /// Null when DataContext is not a Workspace; the handlers then do nothing.
    /// </summary>
    private Workspace? Workspace => DataContext as Workspace;

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // Without a window, IntPtr.Zero is passed and the picker gets no owner handle.
        var hwnd = window != null ? new WindowInteropHelper(window).Handle : IntPtr.Zero;
        var paths = LocalPicker.Pick(hwnd);
        // An empty result from the picker adds nothing.
        if (paths.Count > 0) Workspace?.AddPaths(paths);
    }

    private void OnRemoveSelected(object sender, RoutedEventArgs e) =>
        Workspace?.RemoveItems(ItemsGrid.SelectedItems.OfType<TransferItem>());

    private void OnClearItems(object sender, RoutedEventArgs e) => Workspace?.Items.Clear();

    private void OnToggleAllItems(object sender, RoutedEventArgs e) => Workspace?.ToggleAllItems();

    private async void OnRefreshItems(object sender, RoutedEventArgs e)
    {
        if (Workspace is { } workspace) await workspace.RefreshItemsInfoAsync();
    }

    // крестик у пути в выпадающем списке: удаляет из истории, не трогая открытую панель
    private void OnRemoveRemotePath(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // кнопка внутри ComboBox; иначе выпадающий список закроется, а не удалит
        if (sender is not FrameworkElement { DataContext: string path }) return;

        var settings = AppState.Current.Settings;
        var typed = RemotePathBox.Text; // удаление сбрасывает selected-индекс ComboBox даже при IsEditable
        if (!settings.RemotePathHistory.Remove(path)) return;
        AppState.Current.SaveSettings();
        AppLog.Info($"Из истории путей удалено: {path}");

        // Deferred through the dispatcher so the saved text is put back only after the ComboBox
        // has finished reacting to the removal.
        Dispatcher.BeginInvoke(() => RemotePathBox.Text = typed);
        // Keeps the list open for further deletions and closes it once the history is empty.
        RemotePathBox.IsDropDownOpen = settings.RemotePathHistory.Count > 0;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and they are shown with the copy cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            Workspace?.AddPaths(paths);
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        if (Workspace is not { } workspace) return;

        var settings = AppState.Current.Settings;
        // Fallback order: the server last used for browsing, then the workspace's first copy
        // target, then the first configured server.
        var server = AppState.Current.Servers.FirstOrDefault(s => s.Id == settings.BrowseServerId)
                     ?? workspace.CopyTargets.FirstOrDefault()
                     ?? AppState.Current.Servers.FirstOrDefault();
        if (server == null)
        {
            AppLog.Warn("Сначала добавьте хотя бы один сервер.");
            return;
        }

        var dialog = new Views.Dialogs.RemoteBrowserWindow(server, SshService.NormalizeRemote(workspace.RemotePath))
        {
            Owner = Window.GetWindow(this),
        };
        if (dialog.ShowDialog() == true && dialog.SelectedPath is { } path)
        {
            workspace.RemotePath = path;
            // The dialog's server is saved rather than the one passed in, so the next browse opens
            // on the server actually used.
            settings.BrowseServerId = dialog.Server.Id;
            AppState.Current.SaveSettings();
        }
    }

    private async void OnCopy(object sender, RoutedEventArgs e)
    {
        if (Workspace is { } workspace) await workspace.RunCopyAsync();
    }

    // копирование во всех вкладках разом; сводка — по вкладкам, где оно началось
    private async void OnCopyEverywhere(object sender, RoutedEventArgs e)
    {
        var workspace = Workspace;
        if (workspace == null) return;

        var all = AppState.Current.Workspaces.ToList();
        if (all.Count <= 1)
        {
            await workspace.RunCopyAsync();
            return;
        }

        AppLog.Info($"«Выполнить везде» — копирование запускается во всех вкладках: {all.Count}.");

        var running = all.Select(w => w.RunCopyAsync()).ToList(); // готовность выясняется до входов
        // A tab counts as not started only if its task already finished successfully with false. A
        // pending or faulted task counts as started; with three tabs where one returns false at
        // once, two appear in the summary.
        var started = all.Where((_, i) => !running[i].IsCompletedSuccessfully || running[i].Result).ToList();
        if (started.Count == 0)
        {
            AppLog.Warn("Копирование не начато ни на одной вкладке — причины выше.");
            // All tasks are still awaited, so none are left unobserved.
            await Task.WhenAll(running);
            return;
        }

        // The summary is shown in the current tab while copies are still running; the method
        // returns only after every tab finishes.
        workspace.ShowSummary(started.Select(w => w.CopyBatch).ToList(), "копирование");
        await Task.WhenAll(running);
    }
}
