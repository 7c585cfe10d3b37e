/*
 * Code-behind for a WPF page that edits, stores and runs a command for the app's active workspace.
 * The page's DataContext follows the active workspace. On each switch, the page moves its
 * PropertyChanged subscription from the old workspace to the new one, so that changes to
 * CommandText clear any history or favorites selection that no longer matches the text. Picking,
 * clearing and pasting all write into the workspace's CommandText, while favorites and history
 * edits change the shared settings collections and then call SaveSettings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MultiServerSync.Models;
using MultiServerSync.Services;
using MultiServerSync.Views.Dialogs;

namespace MultiServerSync.Views.Pages;

public partial class CommandPage : Page
{
    public CommandPage()
    {
        InitializeComponent();
        // Both drop-downs show the settings collections themselves, so the Add and Remove calls
        // below act on the same lists that SaveSettings saves.
        HistoryBox.ItemsSource = AppState.Current.Settings.CommandHistory;
        BookBox.ItemsSource = AppState.Current.Settings.CommandBook;

        DataContext = AppState.Current.ActiveWorkspace;
        // Assigning DataContext raises DataContextChanged, which is how OnWorkspaceSwitched learns
        // about a switch.
        AppState.Current.ActiveWorkspaceChanged += workspace => DataContext = workspace;
        DataContextChanged += OnWorkspaceSwitched;

        // The first DataContext was set before OnWorkspaceSwitched was subscribed, so the initial
        // workspace is attached by hand here; without this call its CommandText changes would
        // never reach SyncPickers.
        Attach(Workspace);

        // Поле ввода сохраняет свой фон при наведении и в фокусе.
        KeepBoxBackground();
        // The resource lookup may resolve differently once loaded or after a theme swaps
        // dictionaries, so the override is applied again on Loaded and on every theme change.
        Loaded += (_, _) => KeepBoxBackground();
        Wpf.Ui.Appearance.ApplicationThemeManager.Changed += (_, _) => KeepBoxBackground();

        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                AppState.Current.Section = AppSection.Command;
            }
        };
    }

    private Workspace? Workspace => DataContext as Workspace;

    private void KeepBoxBackground()
    {
        // If no Brush is found under that key, the hover and focus backgrounds are left unchanged.
        if (CommandBox.TryFindResource("TextControlBackground") is not Brush field)
        {
            return;
        }
        CommandBox.Resources["TextControlBackgroundPointerOver"] = field;
        CommandBox.Resources["TextControlBackgroundFocused"] = field;
    }

    private void OnWorkspaceSwitched(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is Workspace old)
        {
            // Unsubscribing the old workspace keeps a workspace that is no longer shown from
            // resetting this page's pickers.
            old.PropertyChanged -= OnWorkspaceProperty;
        }
        Attach(e.NewValue as Workspace);
    }

    private void Attach(Workspace? workspace)
    {
        if (workspace is not null)
        {
            workspace.PropertyChanged += OnWorkspaceProperty;
        }
        SyncPickers();
    }

    private void OnWorkspaceProperty(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Workspace.CommandText))
        {
            SyncPickers();
        }
    }

    // Пикеры — подсказки для текста команды, не источник истины: только сбрасываем их выбор.
    private void SyncPickers()
    {
        // A missing workspace counts as empty text, so any selection is cleared. For example, with
        // snippet "ls" selected and the text edited to "ls -la", the ordinal compare fails and the
        // selection is dropped; typing back "ls" does not restore it.
        var text = Workspace?.CommandText ?? string.Empty;

        if (BookBox.SelectedItem is CommandSnippet snippet
            && !string.Equals(snippet.Command, text, StringComparison.Ordinal))
        {
            BookBox.SelectedItem = null;
        }
        if (HistoryBox.SelectedItem is string entry
            && !string.Equals(entry, text, StringComparison.Ordinal))
        {
            HistoryBox.SelectedItem = null;
        }
    }

    // Из истории — только в текст команды.
    private void OnHistoryPicked(object sender, SelectionChangedEventArgs e)
    {
        // The AddedItems check skips pure deselections, such as SyncPickers setting SelectedItem
        // to null, so clearing a pick never overwrites the text.
        if (e.AddedItems.Count > 0 && HistoryBox.SelectedItem is string entry && Workspace is { } workspace)
        {
            workspace.CommandText = entry;
        }
    }

    // «Очистить» — поле ввода и выбор в истории.
    private void OnClearCommand(object sender, RoutedEventArgs e)
    {
        if (Workspace is { } workspace)
        {
            workspace.CommandText = string.Empty;
        }
        // BookBox is not touched here; SyncPickers clears it if the workspace reports the
        // CommandText change.
        HistoryBox.SelectedItem = null;
    }

    // «Вставить» — текст из буфера обмена в поле ввода.
    private void OnPasteCommand(object sender, RoutedEventArgs e)
    {
        if (Workspace is not { } workspace)
        {
            return;
        }

        string clipboard;
        try
        {
            // Clipboard access can throw, so a failure is logged and the text is left as it was.
            clipboard = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Не удалось прочитать буфер обмена: {ex.Message}");
            return;
        }

        if (string.IsNullOrWhiteSpace(clipboard))
        {
            AppLog.Warn("В буфере обмена нет текста.");
            return;
        }

        // Line endings are normalized to LF and the text is trimmed. For example, "  dir\r\n"
        // becomes "dir".
        workspace.CommandText = clipboard.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        CommandBox.Focus();
        CommandBox.CaretIndex = CommandBox.Text.Length;
    }

    // Выбор из избранного — подстановка команды в поле ввода.
    private void OnSnippetPicked(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0
            && BookBox.SelectedItem is CommandSnippet snippet
            && Workspace is { } workspace)
        {
            workspace.CommandText = snippet.Command;
        }
    }

    // «В избранное» — добавить текущую строку поля ввода: название (короткая метка из диалога) + сама команда для вставки.
    private void OnAddSnippet(object sender, RoutedEventArgs e)
    {
        var command = (Workspace?.CommandText ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(command))
        {
            AppLog.Warn("Сначала наберите команду в поле ввода — её и запишем в избранное.");
            return;
        }

        // The name of the selected favorite is offered as the default, so saving under that same
        // name updates the entry instead of adding a new one.
        var suggested = (BookBox.SelectedItem as CommandSnippet)?.Comment ?? string.Empty;
        var dialog = new InputDialog("Запись в избранное", "Как назвать эту команду? Короткое название:", suggested)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value))
        {
            return;
        }

        var name = dialog.Value.Trim();
        var book = AppState.Current.Settings.CommandBook;
        // Names compare case-insensitively, so "Deploy" and "deploy" are the same entry. An
        // existing entry keeps its original name and only its Command is replaced.
        var existing = book.FirstOrDefault(s =>
            string.Equals(s.Comment, name, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            existing = new CommandSnippet { Comment = name, Command = command };
            book.Add(existing);
            AppLog.Success($"В избранное добавлено: {name}");
        }
        else
        {
            existing.Command = command;
            AppLog.Success($"Запись избранного обновлена: {name}");
        }
        AppState.Current.SaveSettings();
        // When this changes the selection, OnSnippetPicked fires and writes the trimmed command
        // back into the field.
        BookBox.SelectedItem = existing;
    }

    // Карандаш у записи — правка названия и кода сразу.
    private void OnEditSnippet(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // клик не всплывает к ComboBox
        if (sender is not FrameworkElement element
            || element.DataContext is not CommandSnippet snippet)
        {
            return;
        }

        // The drop-down is closed before the modal dialog opens over it.
        BookBox.IsDropDownOpen = false;

        var dialog = new SnippetEditDialog("Изменить запись избранного", snippet.Comment, snippet.Command)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var book = AppState.Current.Settings.CommandBook;
        // The snippet itself is excluded from the check, so keeping its name or changing only the
        // casing passes. Renaming "Build" to "Deploy" while another "deploy" exists is refused,
        // and nothing is changed or saved.
        var nameTaken = book.FirstOrDefault(s =>
            !ReferenceEquals(s, snippet)
            && string.Equals(s.Comment, dialog.SnippetName, StringComparison.OrdinalIgnoreCase));
        if (nameTaken is not null)
        {
            AppLog.Warn($"В избранном уже есть запись «{nameTaken.Comment}» — выберите другое название.");
            return;
        }

        snippet.Comment = dialog.SnippetName;
        snippet.Command = dialog.Code;
        AppState.Current.SaveSettings();
        AppLog.Success($"Запись избранного изменена: {snippet.Comment}");
    }

    // Корзина у записи — убрать один сниппет из избранного.
    private void OnRemoveSnippet(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // клик не всплывает к ComboBox
        if (sender is not FrameworkElement element || element.DataContext is not CommandSnippet snippet)
        {
            return;
        }

        var book = AppState.Current.Settings.CommandBook;
        // Remove returns false when the entry is already gone, and in that case nothing is saved
        // or logged.
        if (!book.Remove(snippet))
        {
            return;
        }
        AppState.Current.SaveSettings();
        AppLog.Info($"Из избранного удалено: {snippet.Comment}");
        // Список остался открытым с оставшимися записями; опустел — просто закрываем.
        BookBox.IsDropDownOpen = book.Count > 0;
    }

    // Крестик у записи истории — убрать только её.
    private void OnRemoveHistoryItem(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement element || element.DataContext is not string entry)
        {
            return;
        }

        var history = AppState.Current.Settings.CommandHistory;
        if (!history.Remove(entry))
        {
            return;
        }
        AppState.Current.SaveSettings();
        AppLog.Info($"Из истории команд удалено: {entry}");
        // History follows the same rule as favorites: the drop-down stays open only while entries
        // remain.
        HistoryBox.IsDropDownOpen = history.Count > 0;
    }

    /// <summary>
    /// Runs whatever command the workspace holds; the page adds no checks of its own before
    /// awaiting it.
    /// </summary>
    private async void OnRun(object sender, RoutedEventArgs e)
    {
        if (Workspace is { } workspace)
        {
            await workspace.RunCommandAsync();
        }
    }
}
