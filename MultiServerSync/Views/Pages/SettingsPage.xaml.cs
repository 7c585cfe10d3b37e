/*
 * Settings page that fills its controls from the saved settings, then writes each change straight
 * back and saves it. The _ready flag stays false while the constructor fills the controls, so the
 * change handlers ignore that initial filling. The page also shows the version and the manifest
 * and data paths. It opens folders or the project site in the shell and opens the update window.
 * While visible, it marks Settings as the current section.
 */
using System.Windows.Controls;
using MultiServerSync.Core;
using MultiServerSync.Services;
using MultiServerSync.Views.Dialogs;

namespace MultiServerSync.Views.Pages;

public partial class SettingsPage : Page
{
    private bool _ready;

    public SettingsPage()
    {
        InitializeComponent();

        var settings = AppState.Current.Settings;
        ParallelBox.Value = settings.MaxParallel;
        ConnectTimeoutBox.Value = settings.ConnectTimeoutSeconds;
        CommandTimeoutBox.Value = settings.CommandTimeoutSeconds;

        // Selects the theme item whose Tag equals the saved theme name; if none matches, the first
        // item is chosen instead.
        foreach (ComboBoxItem item in ThemeBox.Items)
        {
            if ((string)item.Tag == settings.Theme)
                ThemeBox.SelectedItem = item;
        }
        ThemeBox.SelectedItem ??= ThemeBox.Items[0];

        VersionText.Text = AppVersion.Details;
        ManifestPathText.Text = "Берётся из " + AppPaths.ManifestFile;
        UserDataPathText.Text = AppPaths.UserDataDir;
        DataPathText.Text = AppPaths.DataDir;

        _ready = true;
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) AppState.Current.Section = AppSection.Settings;
        };
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || ThemeBox.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
            return;

        AppState.Current.Settings.Theme = tag;
        AppState.Current.SaveSettings();
        MainWindow.ApplyTheme(tag);
        AppLog.Info($"Тема переключена: {tag}.");
    }

    private void OnNumbersChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_ready) return;

        var s = AppState.Current.Settings;
        // An empty number box gives null, so the stored value is kept; the int cast drops any
        // fractional part.
        s.MaxParallel = (int)(ParallelBox.Value ?? s.MaxParallel);
        s.ConnectTimeoutSeconds = (int)(ConnectTimeoutBox.Value ?? s.ConnectTimeoutSeconds);
        s.CommandTimeoutSeconds = (int)(CommandTimeoutBox.Value ?? s.CommandTimeoutSeconds);
        AppState.Current.SaveSettings();
    }

    private void OnOpenUserData(object sender, System.Windows.RoutedEventArgs e) => Open(AppPaths.UserDataDir);

    private void OnOpenData(object sender, System.Windows.RoutedEventArgs e) => Open(AppPaths.DataDir);

    private void OnOpenSite(object sender, System.Windows.RoutedEventArgs e) => Open("https://multiserversync.example/");

    /// <summary>
    /// UseShellExecute lets the shell decide how to open the target, so a folder path opens in the
    /// file browser and a web address opens in the default browser.
    /// </summary>
    private static void Open(string path) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });

    private void OnUpdateClick(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateWindow.Open(System.Windows.Window.GetWindow(this));
    }
}
