using System.Reflection;
using System.Windows;
using MultiServerSync.Core;
using MultiServerSync.Services;
using Wpf.Ui.Controls;

namespace MultiServerSync.Views.Dialogs;

/// <summary>
/// "Check for updates" — a short flow: look, find, fetch, verify, install,
/// restart. It talks to the custom nginx folder server through
/// <see cref="UpdateService"/>, which fails fast when the server has nothing
/// yet. Each step is a <see cref="UpdateStep"/> the XAML renders with its own
/// glyph template (a spinner, tick or cross) driven by state triggers.
/// </summary>
public partial class UpdateWindow : FluentWindow
{
    private RemoteRelease? _release;
    private string? _downloaded;
    private bool _busy;

    private readonly UpdateStep _find     = new("Look for a newer version");
    private readonly UpdateStep _fetch    = new("Download it (to Downloads\\NanoSync)");
    private readonly UpdateStep _verify   = new("Verify its checksum");
    private readonly UpdateStep _install  = new("Hand over to the updater");
    private readonly UpdateStep _restart  = new("Close NanoSync and start the new one");

    public static void Open(Window owner)
    {
        // Only one update window at a time; a second Open while it is showing does nothing.
        if (OpenedWindows.IsOpen<UpdateWindow>()) return;
        new UpdateWindow
        {
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        }.Show();
    }

    public UpdateWindow() => InitializeComponent();

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Current.Text = $"{Utils.AppDisplayName()} {CurrentVersion()}";
        await Run();
    }

    private void Retry_Click(object sender, RoutedEventArgs e) => _ = Run();

    // ── the flow ──────────────────────────────────────────────────────────

    private async Task Run()
    {
        // Guards against overlapping runs, since Retry and Loaded can both start the flow and
        // Install shares the same flag.
        if (_busy) return;
        _busy = true;
        InstallButton.Visibility = RetryButton.Visibility = Visibility.Collapsed;
        // Clearing both here means a failed or stale earlier attempt can never be installed by a
        // later Install click.
        _release = null; _downloaded = null;

        var steps = new[] { _find, _fetch, _verify, _install, _restart };
        foreach (var step in steps) step.State = StepState.Pending;

        _find.State = StepState.Busy;
        Headline.Text = "Looking for updates…";
        Detail.Text = $"Checking the update server for a {UpdateService.AssetName} newer than {CurrentVersion()}.";

        var release = await UpdateService.CheckAsync();
        // A null release means either "nothing newer" or "check failed"; LastError being non-blank
        // is what tells them apart.
        if (release is null)
        {
            var err = UpdateService.LastError;
            var failed = !string.IsNullOrWhiteSpace(err);
            _find.State = failed ? StepState.Fail : StepState.Ok;
            Headline.Text = failed ? "Couldn't check for updates" : "You're up to date";
            Detail.Text = failed
                ? Utils.FriendlyError($"Couldn't reach the update server — {err}")
                : $"You're on the newest version, {CurrentVersion()}.";
            SkipRest(steps.Skip(1));
            RetryButton.Visibility = Visibility.Visible;
            _busy = false;
            return;
        }

        _release = release;
        _find.State = StepState.Ok;
        Headline.Text = $"{release.Version} is available";
        Detail.Text = release.HasNotes
            ? $"What's new: {release.Notes!.Split('\n')[0]}"
            : "Click Install below and NanoSync will download it, close, take over"
              + " from the new build, and start it.";
        // Overrides the release notes text set just above, so packaged builds always see the Store
        // message.
        if (Utils.IsPackaged)
            Detail.Text = "This is the Microsoft Store edition — update through the Store."
                          + " The server copy can still be installed by hand.";
        InstallButton.Visibility = Visibility.Visible;
        _busy = false;
    }

    /// <summary>Fetch and verify the release, hand over to MultiServerSync.Updator and shut down so the files can be replaced.</summary>
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Install is only valid after a successful check that left a release in place and while no
        // other step is running.
        if (_busy || _release is null) return;
        _busy = true;
        InstallButton.Visibility = RetryButton.Visibility = Visibility.Collapsed;
        // Kept in a local so a Retry that clears _release mid-download cannot change which release
        // is verified and installed.
        var release = _release;

        // fetch
        _fetch.State = StepState.Busy;
        Headline.Text = $"Downloading {release.Version}…";
        _downloaded = await UpdateService.DownloadAsync(release,
            done => Dispatcher.InvokeAsync(() => Detail.Text = $"Downloaded {Utils.HumaniseBytes(done)}"));

        if (_downloaded is null)
        {
            _fetch.State = StepState.Fail;
            Headline.Text = "Download failed";
            Detail.Text = Utils.FriendlyError(UpdateService.LastError ?? "The download didn't complete.");
            SkipRest([_verify, _install, _restart]);
            RetryButton.Visibility = Visibility.Visible;
            _busy = false;
            return;
        }
        _fetch.State = StepState.Ok;

        // verify
        _verify.State = StepState.Busy;
        Headline.Text = "Verifying…";
        Detail.Text = "Checking the fingerprint of what was downloaded.";
        var intact = UpdateService.Verify(_downloaded, release);

        if (!intact)
        {
            _verify.State = StepState.Fail;
            // Cleared so a file that failed its checksum is never passed to the installer.
            _downloaded = null;
            Headline.Text = "Checksum didn't match";
            Detail.Text = "Nothing was installed — try again from the update server.";
            SkipRest([_install, _restart]);
            RetryButton.Visibility = Visibility.Visible;
            _busy = false;
            return;
        }
        _verify.State = StepState.Ok;

        // install
        _install.State = StepState.Busy;
        var started = UpdateService.StartInstall(_downloaded);
        if (started is null)
        {
            _install.State = StepState.Fail;
            Headline.Text = "Something went wrong starting the installer.";
            Detail.Text = Utils.FriendlyError(UpdateService.LastError ?? "The updater couldn't start.");
            RetryButton.Visibility = Visibility.Visible;
            _busy = false;
            return;
        }

        _install.State = StepState.Ok;
        _restart.State = StepState.Busy;
        Headline.Text = $"Installing {release.Version}…";
        Detail.Text = "The updater is taking over — NanoSync will return shortly.";

        // Gives the UI a moment to paint the final state before the app shuts down so the updater
        // can replace its files.
        await Task.Delay(500);
        Application.Current.Shutdown();
    }

    // ── wiring ────────────────────────────────────────────────────────────

    private void SkipRest(IEnumerable<UpdateStep> steps)
    {
        foreach (var step in steps) step.State = StepState.Pending;
    }

    /// <summary>
    /// Three parts, for example "1.4.2"; "?" when the entry assembly or its version is unavailable.
    /// </summary>
    private static string CurrentVersion() =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?";
}
