/*
 * Shows the server entries of the active workspace in a grid of ServerCheck rows, each wrapping
 * one ServerEntry. New and existing entries are edited in a modal ServerEditDialog. Rows can also
 * be duplicated or deleted. Every change goes to the shared AppState.Current.Servers collection
 * and is then written with SaveServers, so edits appear in every tab.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MultiServerSync.Models;
using MultiServerSync.Services;
using MultiServerSync.Views.Dialogs;

namespace MultiServerSync.Views.Pages;

public partial class ServersPage : Page
{
    public ServersPage()
    {
        InitializeComponent();
        // Binding to the page itself lets the XAML reach the State property.
        DataContext = this;
        GridSort.Keep(ServersGrid, "servers");

        // Вкладка открыта — фиксируем текущий раздел.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) AppState.Current.Section = AppSection.Servers;
        };
    }

    public AppState State => AppState.Current;
    private Workspace Workspace => AppState.Current.ActiveWorkspace;

    /// <summary>Выбранные для удаления/копирования записи серверов.</summary>
    private IReadOnlyList<ServerEntry> Picked =>
        ServersGrid.SelectedItems.OfType<ServerCheck>().Select(c => c.Server).ToList();

    private void OnToggleAll(object sender, RoutedEventArgs e) => Workspace.ToggleAllServers();

    // ---- добавление / редактирование ------------------------------------

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // The entry is added to the shared list only after the dialog confirms, so Cancel leaves
        // the list untouched.
        var entry = new ServerEntry { Name = string.Empty, Host = string.Empty, Port = 22, User = "root" };
        if (!Edit(entry, isNew: true)) return;

        AppState.Current.Servers.Add(entry);
        // Rows are wrappers, so the new row is found by reference to its entry. If the workspace
        // does not list it, nothing is selected.
        var added = Workspace.Servers.FirstOrDefault(c => ReferenceEquals(c.Server, entry));
        if (added != null)
        {
            ServersGrid.SelectedItem = added;
            ServersGrid.ScrollIntoView(added);
        }
        AppState.Current.SaveServers();
        AppLog.Success($"Добавлен сервер: {entry.Display}");
    }

    private void OnEdit(object sender, RoutedEventArgs e) => EditSelected();

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e) => EditSelected();

    private void EditSelected()
    {
        // Returns when no ServerCheck row is selected or its Server is null.
        if (ServersGrid.SelectedItem is not ServerCheck check || check.Server is not { } entry) return;
        if (!Edit(entry, isNew: false)) return;
        AppState.Current.SaveServers();
        AppLog.Info($"Изменён сервер: {entry.Display}");
    }

    private bool Edit(ServerEntry entry, bool isNew)
    {
        var dialog = new ServerEditDialog(entry, isNew) { Owner = Window.GetWindow(this) };
        // ShowDialog returns bool?, and a null or false result counts as cancelled.
        return dialog.ShowDialog() == true;
    }

    // ---- копирование / удаление -----------------------------------------

    private void OnDuplicate(object sender, RoutedEventArgs e)
    {
        var picked = Picked;
        foreach (var entry in picked)
        {
            var copy = entry.Clone();
            // A server named "web" becomes "web (копия)".
            copy.Name = entry.Name + " (копия)";
            AppState.Current.Servers.Add(copy);
        }
        // With an empty selection, nothing is saved or logged.
        if (picked.Count > 0)
        {
            AppState.Current.SaveServers();
            AppLog.Info($"Скопировано записей: {picked.Count}.");
        }
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        var picked = Picked;
        if (picked.Count == 0) return;

        var confirm = MessageBox.Show(
            $"Удалить выбранные записи ({picked.Count})? Они исчезнут из всех вкладок.",
            "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        foreach (var entry in picked)
            AppState.Current.Servers.Remove(entry);

        AppState.Current.SaveServers();
        AppLog.Warn($"Удалено записей: {picked.Count}.");
    }

    private async void OnTest(object sender, RoutedEventArgs e) => await Workspace.RunCheckAsync();
}
