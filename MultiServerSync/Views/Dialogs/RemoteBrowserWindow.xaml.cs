using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MultiServerSync.Models;
using MultiServerSync.Services;
using Wpf.Ui.Controls;

namespace MultiServerSync.Views.Dialogs;

/// <summary>
/// Диалог серверного проводника — выбора папки на удалённом сервере.
/// </summary>
/// <remarks>
/// Модальное окно работает с сервером, переданным снаружи (его можно сменить списком вверху), а по нажатию
/// «Выбрать» отдаёт полный путь через свойство <see cref="SelectedPath"/> и `DialogResult = true`.
/// Дерево заполняется по требованию: корень «/», дети каталога — при его разворачивании, а правая панель
/// показывает открытый каталог — двойной клик по папке её открывает. Все чтения сервера идут через
/// `ListDirectoryAsync`; ход и ошибки выводятся в строку состояния.
/// </remarks>
public partial class RemoteBrowserWindow : FluentWindow
{
    /// <summary>
    /// Текущий открытый путь на сервере
    /// </summary>
    public static readonly DependencyProperty CurrentPathProperty =
        DependencyProperty.Register(
            nameof(CurrentPath),
            typeof(string),
            typeof(RemoteBrowserWindow),
            new PropertyMetadata("/"));
    private readonly string _initialPath;
    private bool _ready;

    /// <summary>
    /// Конструктор диалога серверного проводника
    /// </summary>
    public RemoteBrowserWindow(ServerEntry server, string initialPath)
    {
        InitializeComponent();
        Server = server;
        _initialPath = string.IsNullOrWhiteSpace(initialPath) ? "/" : initialPath;

        ServerBox.ItemsSource = AppState.Current.Servers;
        ServerBox.SelectedItem = server;

        Loaded += async (_, _) =>
        {
            _ready = true;
            ResetTree();
            await NavigateAsync(_initialPath);
        };
    }
    /// <summary>
    /// Сервер, по которому идёт просмотр — меняется списком «Сервер» вверху, по умолчанию — переданный в конструктор
    /// </summary>
    public ServerEntry Server { get; private set; }

    /// <summary>
    /// Выбранный диалогом путь — заполняется только при подтверждении выбора (кнопка «Выбрать»): после отмены
    /// остаётся `null`.
    /// </summary>
    public string? SelectedPath { get; private set; }

    /// <summary>
    /// Путь к открытому каталогу
    /// </summary>
    public string CurrentPath
    {
        get => (string)GetValue(CurrentPathProperty);
        set => SetValue(CurrentPathProperty, value);
    }

    /// <summary>
    /// Дерево строится заново — корень «/», дети догружаются при разворачивании
    /// </summary>
    private void ResetTree()
    {
        var root = new RemoteNode("/", "/");
        Tree.ItemsSource = new ObservableCollection<RemoteNode> { root };
    }

    private async void OnServerChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || ServerBox.SelectedItem is not ServerEntry picked)
            return;

        Server = picked;
        ResetTree();
        await NavigateAsync(CurrentPath);
    }

    /// <summary>
    /// При разворачивании ноды загружает её подкаталоги — однократно, с текущего сервера
    /// </summary>
    private async void OnNodeExpanded(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TreeViewItem { DataContext: RemoteNode node } || node.IsLoaded)
            return;

        node.IsLoaded = true;

        var children = await ListAsync(node.FullPath);
        if (children is null)
        {
            // Чтение не удалось — заглушка остаётся, следующее разворачивание попробует снова.
            node.IsLoaded = false;
            return;
        }
        node.Children.Clear();
        foreach (var dir in children.Where(c => c.IsDirectory))
            node.Children.Add(new RemoteNode(dir.Name, dir.FullPath));
    }

    private async void OnTreeSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is RemoteNode { IsPlaceholder: false } node)
            await NavigateAsync(node.FullPath);
    }

    private async void OnListingDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Listing.SelectedItem is ListingItem { IsDirectory: true } item)
            await NavigateAsync(item.FullPath);
    }

    private async void OnUp(object sender, RoutedEventArgs e)
    {
        await NavigateAsync(SshService.ParentRemote(CurrentPath));
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        await NavigateAsync(CurrentPath);
    }

    private async void OnGo(object sender, RoutedEventArgs e)
    {
        await NavigateAsync(PathBox.Text);
    }

    private async void OnPathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await NavigateAsync(PathBox.Text);
    }

    private async void OnNewFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new InputDialog("Новая папка", "Создать внутри " + CurrentPath + ":", "")
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value))
            return;

        var target = SshService.CombineRemote(CurrentPath, dialog.Value);
        try
        {
            BusyText.Text = "создание папки…";
            await SshService.CreateRemoteDirectoryAsync(Server, AppState.Current.Settings, target, CancellationToken.None);
            AppLog.Success($"Создана папка {target}", Server.Display);
            await NavigateAsync(CurrentPath);
        }
        catch (Exception ex)
        {
            BusyText.Text = "ошибка: " + ex.Message;
            AppLog.Error($"Не удалось создать {target}: {ex.Message}", Server.Display);
        }
    }

    private void OnChoose(object sender, RoutedEventArgs e)
    {
        SelectedPath = SshService.NormalizeRemote(
            string.IsNullOrWhiteSpace(PathBox.Text) ? CurrentPath : PathBox.Text);
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Общий сценарий перехода: путь нормализуется, попадает в поле пути, а правый список
    /// заполняется содержимым каталога
    /// </summary>
    private async Task NavigateAsync(string path)
    {
        var target = SshService.NormalizeRemote(path);
        CurrentPath = target;
        PathBox.Text = target;

        var items = await ListAsync(target) ?? [];

        Listing.ItemsSource = items.Select(x => new ListingItem
        {
            Name = x.Name,
            FullPath = x.FullPath,
            IsDirectory = x.IsDirectory,
            Length = x.Length,
            Modified = x.Modified
        }).ToList();
    }

    /// <summary>
    /// Единая точка обращения к ssh из диалога — пишет сводку в строку состояния под списками и ошибку туда же;
    /// при ошибке возвращает null
    /// </summary>
    private async Task<IReadOnlyList<RemoteEntry>?> ListAsync(string path)
    {
        try
        {
            BusyText.Text = "чтение " + path + " …";
            var items = await SshService.ListDirectoryAsync(Server, AppState.Current.Settings, path, CancellationToken.None);
            BusyText.Text = $"{Server.Display} · объектов: {items.Count}";
            return items;
        }
        catch (Exception ex)
        {
            BusyText.Text = "ошибка: " + ex.Message;
            AppLog.Error($"Обзор {path}: {ex.Message}", Server.Display);
            return null;
        }
    }
}
