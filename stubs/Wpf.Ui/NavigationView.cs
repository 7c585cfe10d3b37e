// Stand-in for WPF-UI: a navigation pane on plain WPF. The items stand on the left, the chosen
// item's page fills the rest.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Wpf.Ui.Controls;

/// <summary>An item of the pane; choosing it shows a page of its TargetPageType.</summary>
public class NavigationViewItem : ListBoxItem
{
    public Type? TargetPageType { get; set; }
}

public class NavigationView : ContentControl
{
    public static readonly DependencyProperty PaneFooterProperty =
        DependencyProperty.Register(nameof(PaneFooter), typeof(object), typeof(NavigationView));

    private readonly Frame _frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden };
    private readonly ListBox _menu = new();
    private readonly ListBox _footer = new();
    /// <summary>One page per type, so a page keeps its state between visits.</summary>
    private readonly Dictionary<Type, object> _pages = new();
    private object? _shown;

    public NavigationView()
    {
        _menu.ItemsSource = MenuItems;
        _footer.ItemsSource = FooterMenuItems;
        _menu.SelectionChanged += OnPicked;
        _footer.SelectionChanged += OnPicked;

        var paneFooter = new ContentControl();
        paneFooter.SetBinding(ContentProperty, new System.Windows.Data.Binding(nameof(PaneFooter)) { Source = this });
        var pane = new DockPanel { Width = 200 };
        DockPanel.SetDock(paneFooter, Dock.Bottom);
        DockPanel.SetDock(_footer, Dock.Bottom);
        pane.Children.Add(paneFooter);
        pane.Children.Add(_footer);
        pane.Children.Add(_menu);

        var layout = new DockPanel();
        DockPanel.SetDock(pane, Dock.Left);
        layout.Children.Add(pane);
        layout.Children.Add(_frame);
        Content = layout;
    }

    public ObservableCollection<object> MenuItems { get; } = new();

    public ObservableCollection<object> FooterMenuItems { get; } = new();

    public object? PaneFooter
    {
        get => GetValue(PaneFooterProperty);
        set => SetValue(PaneFooterProperty, value);
    }

    /// <summary>The pane has no back button, so this only records the wish.</summary>
    public Visibility IsBackButtonVisible { get; set; }

    /// <summary>Shows the page of this type and marks its item as chosen.</summary>
    public bool Navigate(Type pageType)
    {
        if (!_pages.TryGetValue(pageType, out var page))
            _pages[pageType] = page = Activator.CreateInstance(pageType)!;
        if (!ReferenceEquals(_shown, page))
            _frame.Navigate(_shown = page);
        foreach (var list in new[] { _menu, _footer })
            list.SelectedItem = list.Items.OfType<NavigationViewItem>().FirstOrDefault(i => i.TargetPageType == pageType);
        return true;
    }

    private void OnPicked(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is NavigationViewItem { TargetPageType: { } type })
            Navigate(type);
    }
}
