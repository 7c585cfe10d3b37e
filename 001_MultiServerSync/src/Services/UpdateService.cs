/*
 * Provides the update check and in-place install swap, plus the view model for one workspace tab.
 * UpdateService fetches a manifest, validates its version, publishes it through Available, unpacks
 * the package into a per-version folder under Constants.UpdateStaging and writes a marker naming
 * that version. ApplyAndRestart then writes a cmd script that waits for this process to exit,
 * copies the staged files over the install, removes the staging root and relaunches. Workspace
 * holds a tab's files, server check lists, destination, command and options, and raises
 * notifications for every derived display property. It runs copy, command and check operations
 * through its OperationBatch objects using SshService, and ToState and Restore move its settings
 * to and from a WorkspaceState.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using MultiServerSync.Core;
using MultiServerSync.Models;

namespace MultiServerSync.Services;

/// <summary>Stage of an update download.</summary>
public enum UpdateStage
{
    Connecting,
    Downloading,
    Extracting,
    Pausing,
    Writing,
    Done,
}

/// <summary>
/// Percent is null when a stage has no measurable progress. Downloads report 0 to 100, and a
/// staging run ends with a Done report of 100.
/// </summary>
public sealed record UpdateProgress(UpdateStage Stage, string Text, double? Percent);

public sealed class RemoteRelease
{
    public required string Version { get; init; }
    public string? Built { get; init; }
    public string? PackageUrl { get; init; }

    /// <summary>Short label — the version, plus when that build was made.</summary>
    public string Caption => Version + (Built is { } b ? $" of {b}" : "");
}

/// <summary>Checks the update site for a newer build and swaps the whole install in place. The swap itself is
/// done by a small script that runs once this process has exited.</summary>
public static class UpdateService
{
    /// <summary>
    /// The manifest and package addresses below are fixed, so every release is read from the same
    /// two locations.
    /// </summary>
    public const string SiteUrl = "https://updates.example";

    public const string PageUrl = "https://updates.example/multiserversync/";
    public const string ManifestUrl = "https://updates.example/data/multiserversync/manifest.json";
    public const string PackageUrl = "https://updates.example/data/multiserversync/multiserversync.zip";

    /// <summary>
    /// File inside the staging root whose text names the staged version; it is written only after a
    /// download was unpacked and checked.
    /// </summary>
    const string Marker = "staged-version";

    /// <summary>
    /// One HttpClient is shared by every request for the life of the process.
    /// </summary>
    static readonly HttpClient Http = new();

    static RemoteRelease? available;

    /// <summary>The newest release found by the last check, or <c>null</c> — sidebar UI binds to this directly.</summary>
    public static RemoteRelease? Available
    {
        get => available;
        // Raises AvailableChanged on every assignment, even when the value is unchanged, so
        // listeners refresh after each check.
        private set
        {
            available = value;
            AvailableChanged?.Invoke();
        }
    }

    public static event Action? AvailableChanged;

    public static bool StagedReady => StagedVersion is not null;
    /// <summary>
    /// Read from disk on each access. The marker must exist and hold non-blank text, and its
    /// v&lt;version&gt; folder must still exist; otherwise nothing counts as staged.
    /// </summary>
    public static string? StagedVersion =>
        File.Exists(MarkerPath()) && File.ReadAllText(MarkerPath()).Trim() is { Length: > 0 } v && Directory.Exists(StagedDir(v)) ? v : null;

    /// <summary>Fetch the manifest only — never modifies the install.</summary>
    public static async Task<RemoteRelease> CheckAsync(IProgress<UpdateProgress>? progress = null, CancellationToken token = default)
    {
        // Any HTTP or validation failure propagates before Available is set, so a failed check
        // keeps the previous result.
        var release = await FetchReleaseAsync(token);
        // The Done report carries the found version as its text.
        progress?.Report(new UpdateProgress(UpdateStage.Done, release.Version, null));
        Available = release;
        return release;
    }

    static async Task<RemoteRelease> FetchReleaseAsync(CancellationToken token)
    {
        var text = await Http.GetStringAsync(ManifestUrl, token);
        using var doc = JsonDocument.Parse(text);
        // Missing fields become null, and the build field is not validated.
        var version = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
        var built = doc.RootElement.TryGetProperty("built", out var b) ? b.GetString() : null;
        // The version later becomes part of the staging folder name and the restart script, so it
        // must start with a digit after an optional v and use only letters, digits and . - +.
        // "v1.2.0-beta.1" passes; "latest" and "1.0 rc" are rejected.
        if (string.IsNullOrWhiteSpace(version)
            || !char.IsDigit(version.TrimStart('v', 'V').FirstOrDefault())
            || !version.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+'))
            throw new Exception($"Update site reported version \"{version}\", which does not look like a release");
        // The package address is always the fixed constant and is never read from the manifest.
        return new RemoteRelease
        {
            Version = version,
            Built = built,
            PackageUrl = PackageUrl,
        };
    }

    /// <summary>
    /// Set before the check is awaited, so later calls in the same launch return at once, even
    /// while the first is still running or after it failed.
    /// </summary>
    static bool checkedOnStartup;

    /// <summary>Check the manifest once per launch, announcing the result through <see cref="Available"/>.
    /// Unattended — so never throws: a site that cannot be read simply means nothing newer was found.</summary>
    public static async Task CheckOnStartupAsync()
    {
        if (checkedOnStartup) return;
        checkedOnStartup = true;
        try { await CheckAsync(); } catch { }
    }

    /// <summary>A newer release exists. <paramref name="remote"/> may carry a prerelease suffix
    /// (<c>v1.2.0-beta.1</c>); comparing on the core keeps the <c>-beta</c> tag from being mistaken for a
    /// higher version than <paramref name="local"/>, which reports its build's own <c>InformationalVersion</c>.</summary>
    public static bool IsNewer(string remote, string local)
    {
        // Strips a leading v, cuts at the first - or +, splits on dots and reads each part as an
        // integer, with non-numeric parts as 0. "v1.2.0-beta.1" becomes [1, 2, 0].
        int[] core(string v) => [.. v.TrimStart('v', 'V').Split('-', '+')[0].Split('.').Select(p => int.TryParse(p, out var n) ? n : 0)];
        var a = core(remote);
        var b = core(local);
        // Compares part by part, padding the shorter list with zeros, so "1.2" equals "1.2.0".
        // Remote [1, 2, 0] against local [1, 1, 9] is decided at the second part, where 2 > 1, so
        // it is newer.
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        // Same core: the final release is newer than an installed prerelease of it.
        return local.Split('+')[0].Contains('-') && !remote.Split('+')[0].Contains('-');
    }

    /// <summary>The install directory — the folder of the running executable.</summary>
    static string InstallDir => Path.GetDirectoryName(EntryPath())!;

    /// <summary>Download the release and unpack it into the staging folder, ready for <see cref="ApplyAndRestart"/>.</summary>
    public static async Task<string> DownloadAndStageAsync(RemoteRelease release, IProgress<UpdateProgress>? progress, CancellationToken token = default)
    {
        if (release.PackageUrl is null)
            throw new Exception("Release has no package to download");
        // Compares against the product version of the executable now in the install folder. If
        // that cannot be read the installed version counts as "0", so any release with a positive
        // core is accepted.
        if (!IsNewer(release.Version, Version(InstallDir)))
            throw new Exception($"{release.Version} is the installed version");

        // The zip goes next to the staging root rather than inside it, and any leftover from an
        // earlier attempt is deleted first.
        var root = Constants.UpdateStaging;
        var zip = root + ".zip";
        Directory.CreateDirectory(root);
        File.Delete(zip);

        progress?.Report(new UpdateProgress(UpdateStage.Connecting, $"Connecting to {new Uri(release.PackageUrl).Host}…", null));
        await DownloadFileAsync(release.PackageUrl, zip, progress, token);

        progress?.Report(new UpdateProgress(UpdateStage.Extracting, $"Unpacking {release.Version}…", null));

        // One per version: downloading 6.0.2 must not destroy the 6.0.1 already waiting to apply.
        var staged = StagedDir(release.Version);
        // A folder for this same version is replaced as a whole, because extracting into one that
        // already holds the files would fail. Folders of other versions are left alone.
        if (Directory.Exists(staged))
            Directory.Delete(staged, true);
        ZipFile.ExtractToDirectory(zip, staged);
        File.Delete(zip);

        // The staged tree must contain an executable with the running executable's file name,
        // because the restart script launches that name from the install folder.
        var entry = Path.Combine(staged, EntryName());
        if (!File.Exists(entry))
            throw new Exception($"Download does not contain {Path.GetFileName(entry)}");

        // The marker is written last, so StagedVersion only names a version whose folder was fully
        // unpacked and checked. It holds one version, so the newest download is the one applied.
        File.WriteAllText(MarkerPath(), release.Version);
        AppLog.Write($"download: {release.Version} → {staged}");
        progress?.Report(new UpdateProgress(UpdateStage.Done, $"{release.Version} is ready — restart to use it", 100));
        // The offer is cleared once the release is staged.
        Available = null;
        // Returns the product version read from the staged executable, which may be written
        // differently from the manifest's version string.
        return Version(staged);
    }

    static async Task DownloadFileAsync(string url, string target, IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        // ResponseHeadersRead streams the body to disk instead of buffering it in memory. A
        // non-success status throws before the target file is created.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A missing or zero Content-Length leaves total at 0, which suppresses every percentage
        // report after the initial one.
        var total = response.Content.Headers.ContentLength is { } n and > 0 ? n : 0L;

        using var network = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        progress?.Report(new UpdateProgress(UpdateStage.Downloading, "Downloading…", 0));
        await using var output = File.Create(target);
        // Copies in 256 KB blocks.
        var buffer = new byte[256 * 1024];
        long read = 0;
        int got;
        while ((got = await network.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, got), token).ConfigureAwait(false);
            read += got;
            // Example: 52,428,800 of 104,857,600 bytes reports "50% of 100 MB" with Percent 50.0.
            // The text uses integer division, so both numbers round down.
            if (total > 0)
                progress?.Report(new UpdateProgress(UpdateStage.Downloading, $"{read * 100 / total}% of {total / (1024 * 1024)} MB", 100.0 * read / total));
        }
    }

    /// <summary>Hand the staged release to a script that waits for this process to exit, copies the new files over
    /// the install and starts it again; then shut down.</summary>
    public static void ApplyAndRestart()
    {
        // Does nothing unless a complete staged release is recorded.
        if (StagedVersion is not { } version)
            return;

        var staged = StagedDir(version);
        var pid = Environment.ProcessId;
        // A unique script name in the temp folder; ClearTemp later deletes any that were left
        // behind.
        var script = Path.Combine(Path.GetTempPath(), $"multiserversync-update-{Guid.NewGuid():N}.cmd");
        // The script checks once a second whether tasklist still lists this PID, then robocopy
        // copies the staged tree over the install with its listings silenced. It then removes the
        // whole staging root, including the marker and every staged version, starts the executable
        // again and deletes itself through %~f0.
        File.WriteAllText(script,
            "@echo off\r\n"
            + ":wait\r\n"
            + $"tasklist /fi \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n"
            + $"robocopy \"{staged}\" \"{InstallDir}\" /e /njh /njs /nfl /ndl >nul\r\n"
            + $"rmdir /s /q \"{Constants.UpdateStaging}\"\r\n"
            + $"start \"\" \"{EntryPath()}\"\r\n"
            + "del \"%~f0\"\r\n");

        AppLog.Write($"apply: {version} from {staged}");
        // Starts the script with no window; the shutdown that follows is what lets its wait loop
        // end.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
        });
        // Application.Current is null outside a running WPF application; then no shutdown is
        // requested and the script keeps waiting for the process to exit.
        Application.Current?.Shutdown();
    }

    /// <summary>Forget a staged release.</summary>
    public static void DropStaged()
    {
        // Removes the whole staging root, so the marker and every staged version go together;
        // file-system errors are ignored.
        try
        {
            if (Directory.Exists(Constants.UpdateStaging))
                Directory.Delete(Constants.UpdateStaging, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Remove leftovers of earlier downloads and swaps.</summary>
    public static void ClearTemp()
    {
        // Deletes the stale download zip and any leftover update scripts. The first IO or access
        // failure silently ends the cleanup and skips the remaining scripts.
        try
        {
            File.Delete(Constants.UpdateStaging + ".zip");
            foreach (var file in Directory.EnumerateFiles(Path.GetTempPath(), "multiserversync-update-*.cmd"))
                File.Delete(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The install folder, the expected executable name and the relaunch target all derive from
    /// this path.
    /// </summary>
    static string EntryPath() => Environment.ProcessPath!;

    static string EntryName() => Path.GetFileName(EntryPath());

    /// <summary>
    /// Reads the ProductVersion of the executable with this program's file name in dir. It falls
    /// back to "0" when the file is absent or has no product version.
    /// </summary>
    static string Version(string dir)
    {
        var exe = Path.Combine(dir, EntryName());
        return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? "0" : "0";
    }

    static string MarkerPath() => Path.Combine(Constants.UpdateStaging, Marker);

    /// <summary>
    /// Example: version 6.0.2 is unpacked into the folder v6.0.2 under the staging root.
    /// </summary>
    static string StagedDir(string version) => Path.Combine(Constants.UpdateStaging, "v" + version);
}

/// <summary>One workspace tab: its file list, server checkboxes, destination and command line, plus the
/// batches its operations report into.</summary>
public sealed class Workspace : ObservableObject
{
    /// <summary>
    /// All collections are created before Items is wired, so the collection-changed handler never
    /// sees an unset collection. The send mode starts as SendEverything with date matching and sudo
    /// on, and the server lists stay empty until SyncServers fills them.
    /// </summary>
    public Workspace(string id, string title, bool isMain)
    {
        Id = id;
        IsMain = isMain;
        Title = title;
        CopyServers = [];
        CommandServers = [];
        Servers = [];
        Items = [];
        // Adding or removing files refreshes the counts, headers and tab summary.
        Items.CollectionChanged += (_, _) => RaiseSection();
        CopyBatch = new();
        CommandBatch = new();
        CheckBatch = new();
        SummaryBatch = new();
        ResultsBatch = new();
        SendEverything = true;
        MatchByDate = true;
        UseSudo = true;
    }

    public string Id { get; }
    public bool IsMain { get; }
    public bool CanClose => !IsMain;

    string title = "";

    /// <summary>The plain tab title.</summary>
    public string Title
    {
        get => title;
        set
        {
            // Null becomes empty, and the two display strings that embed the title are raised too.
            title = value ?? "";
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(PaneTitle));
            OnPropertyChanged(nameof(TabTooltip));
        }
    }

    /// <summary>
    /// SelectServers and ToggleAllServers set Servers and CopyServers together, while
    /// CommandServers keeps its own checks.
    /// </summary>
    public ObservableCollection<ServerCheck> CopyServers { get; }
    public ObservableCollection<ServerCheck> CommandServers { get; }
    public ObservableCollection<ServerCheck> Servers { get; }
    public ObservableCollection<TransferItem> Items { get; }

    /// <summary>One operation's outcomes across the servers it ran against — per workspace, so an operation
    /// running in one tab does not block the same operation in another.</summary>
    public OperationBatch CopyBatch { get; }
    public OperationBatch CommandBatch { get; }
    public OperationBatch CheckBatch { get; }

    /// <summary>Rows shown in this workspace's summary view.</summary>
    public OperationBatch SummaryBatch { get; }

    public OperationBatch ResultsBatch { get; }

    /// <summary>
    /// The caption counts outcomes across all sources: batches with 3 and 2 outcomes and what
    /// "Copy" give "Copy on 5 servers".
    /// </summary>
    public void ShowSummary(IReadOnlyList<OperationBatch> sources, string what)
    {
        SummaryBatch.Show($"{what} on {sources.Sum(source => source.Outcomes.Count)} servers", sources);
        Global.OnSecondaryTabsChanged();
    }

    string remotePath = "";
    public string RemotePath
    {
        get => remotePath;
        set { remotePath = value ?? ""; OnPropertyChanged(nameof(RemotePath)); }
    }

    bool overwriteFiles = true;
    public bool OverwriteFiles
    {
        get => overwriteFiles;
        set { overwriteFiles = value; OnPropertyChanged(nameof(OverwriteFiles)); }
    }

    bool preserveTimestamps = true;
    public bool PreserveTimestamps
    {
        get => preserveTimestamps;
        set { preserveTimestamps = value; OnPropertyChanged(nameof(PreserveTimestamps)); }
    }

    bool verifyChecksums = true;
    public bool VerifyChecksums
    {
        get => verifyChecksums;
        set { verifyChecksums = value; OnPropertyChanged(nameof(VerifyChecksums)); }
    }

    bool matchByHash;
    /// <summary>
    /// Inverse view of the same flag as MatchByHash; setting either notifies both.
    /// </summary>
    public bool MatchByDate
    {
        get => !matchByHash;
        set => MatchByHash = !value;
    }

    public bool MatchByHash
    {
        get => matchByHash;
        set
        {
            matchByHash = value;
            OnPropertyChanged(nameof(MatchByHash));
            OnPropertyChanged(nameof(MatchByDate));
        }
    }

    /// <summary>
    /// Holds the name of the chosen send property, and the four booleans below are views over it.
    /// </summary>
    string sendMode = nameof(SendEverything);
    public bool SendEverything
    {
        get => sendMode == nameof(SendEverything);
        // Setting false is ignored, so a radio group unchecking the old option cannot clear the
        // mode; only setting true switches it.
        set { if (value) SetSendMode(nameof(SendEverything)); }
    }

    public bool SendMissingOnly
    {
        get => sendMode == nameof(SendMissingOnly);
        set { if (value) SetSendMode(nameof(SendMissingOnly)); }
    }

    public bool SendByDate
    {
        get => sendMode == nameof(SendByDate);
        set { if (value) SetSendMode(nameof(SendByDate)); }
    }

    public bool SendByHash
    {
        get => sendMode == nameof(SendByHash);
        set { if (value) SetSendMode(nameof(SendByHash)); }
    }

    /// <summary>
    /// All four properties are raised because a switch changes two of them.
    /// </summary>
    void SetSendMode(string mode)
    {
        sendMode = mode;
        OnPropertyChanged(nameof(SendEverything));
        OnPropertyChanged(nameof(SendMissingOnly));
        OnPropertyChanged(nameof(SendByDate));
        OnPropertyChanged(nameof(SendByHash));
    }

    string commandText = "";
    public string CommandText
    {
        get => commandText;
        set
        {
            commandText = value ?? "";
            OnPropertyChanged(nameof(CommandText));
            OnPropertyChanged(nameof(CommandSizeInfo));
        }
    }

    bool useSudo;
    public bool UseSudo
    {
        get => useSudo;
        set { useSudo = value; OnPropertyChanged(nameof(UseSudo)); }
    }

    /// <summary>
    /// Each access builds a new list of the checked servers' entries in list order.
    /// </summary>
    public IReadOnlyList<ServerEntry> SelectedServers => Servers.Where(s => s.IsChecked).Select(s => s.Server).ToList();
    public IReadOnlyList<ServerEntry> CopyTargets => CopyServers.Where(s => s.IsChecked).Select(s => s.Server).ToList();
    public IReadOnlyList<ServerEntry> CommandTargets => CommandServers.Where(s => s.IsChecked).Select(s => s.Server).ToList();

    public string PaneTitle => Items.Count == 0 ? Title : $"{Title} — {Items.Count} item(s)";
    public string SelectionInfo => $"{Items.Count(i => i.IsSelected)} of {Items.Count} selected";
    public Visibility PaneEmptyHintVisibility => Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public string TargetsInfo => $"{CopyTargets.Count} of {CopyServers.Count} server(s)";
    public string CommandTargetsInfo => $"{CommandTargets.Count} of {CommandServers.Count} server(s)";
    /// <summary>
    /// Counts newline-separated pieces, so empty text shows 1 line; "a\nb" gives "2 line(s), 3
    /// chars".
    /// </summary>
    public string CommandSizeInfo => $"{CommandText.Split('\n').Length} line(s), {CommandText.Length} chars";

    /// <summary>
    /// Tri-state for a header checkbox: true when there are no items or all are selected, null when
    /// only some are, false when none are.
    /// </summary>
    public bool? AllItemsSelected => Items.Count == 0 || Items.All(i => i.IsSelected) ? true
        : Items.Any(i => i.IsSelected) ? null : false;

    /// <summary>
    /// Same tri-state, read from CopyServers only, although ToggleAllServers also sets Servers from
    /// it.
    /// </summary>
    public bool? AllServersSelected => CopyServers.Count == 0 || CopyServers.All(s => s.IsChecked) ? true
        : CopyServers.Any(s => s.IsChecked) ? null : false;

    string statusBadge = "";
    string statusCaption = "";
    string statusTooltip = "";
    WorkspaceStatus status = WorkspaceStatus.Idle;

    public string StatusBadge => statusBadge;
    public string StatusCaption => statusCaption;
    public Visibility StatusCaptionVisibility => statusCaption.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string StatusTooltip => statusTooltip;

    /// <summary>
    /// Item count and checked copy-target count, such as "4 · 2".
    /// </summary>
    public string TabCounts => $"{Items.Count} · {CopyTargets.Count}";

    public void RaiseTabCounts()
    {
        OnPropertyChanged(nameof(TabCounts));
        OnPropertyChanged(nameof(TabTooltip));
    }

    /// <summary>
    /// Refreshes every display property derived from items or server checks. Nothing here listens
    /// to individual check changes, so callers raise it after changing checks.
    /// </summary>
    public void RaiseSection()
    {
        OnPropertyChanged(nameof(PaneTitle));
        OnPropertyChanged(nameof(SelectionInfo));
        OnPropertyChanged(nameof(PaneEmptyHintVisibility));
        OnPropertyChanged(nameof(AllItemsSelected));
        OnPropertyChanged(nameof(TargetsInfo));
        OnPropertyChanged(nameof(CommandTargetsInfo));
        OnPropertyChanged(nameof(AllServersSelected));
        RaiseTabCounts();
    }

    /// <summary>
    /// The status tooltip is added on a second line only when one is set.
    /// </summary>
    public string TabTooltip => statusTooltip.Length > 0
        ? $"{Title}: {SelectionInfo}, {TargetsInfo}{Environment.NewLine}{statusTooltip}"
        : $"{Title}: {SelectionInfo}, {TargetsInfo}";

    public WorkspaceStatus Status => status;
    public bool HasStatus => status != WorkspaceStatus.Idle;
    /// <summary>
    /// Running, Running2 and Checking count as busy.
    /// </summary>
    public bool IsBusy => status is WorkspaceStatus.Running or WorkspaceStatus.Running2 or WorkspaceStatus.Checking;
    public bool IsActive => Global.ActiveWorkspace == this;
    public bool IsTabDimmed => !IsTabPickable;
    public double TabOpacity => IsTabDimmed ? 0.55 : 1.0;
    /// <summary>
    /// A busy tab can still be picked while it is the active one; other busy tabs are dimmed to
    /// 0.55 opacity.
    /// </summary>
    public bool IsTabPickable => !IsBusy || IsActive;

    public void RaiseDim()
    {
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsTabDimmed));
        OnPropertyChanged(nameof(TabOpacity));
        OnPropertyChanged(nameof(IsTabPickable));
    }

    public void SyncServers(IList<ServerEntry> all)
    {
        Sync(Servers, all);
        Sync(CopyServers, all);
        Sync(CommandServers, all);
        RaiseSection();
    }

    /// <summary>
    /// Rebuilds the list from scratch and keeps a server checked only if its Id was checked before.
    /// Removed servers drop out and new ones start unchecked.
    /// </summary>
    static void Sync(ObservableCollection<ServerCheck> list, IList<ServerEntry> all)
    {
        var was = list.Where(c => c.IsChecked).Select(c => c.Server.Id).ToHashSet();
        list.Clear();
        foreach (var server in all)
            list.Add(new ServerCheck(server) { IsChecked = was.Contains(server.Id) });
    }

    /// <summary>
    /// Checks exactly the given ids in Servers and CopyServers and unchecks the rest; unknown ids
    /// are ignored.
    /// </summary>
    public void SelectServers(IEnumerable<string> ids)
    {
        var wanted = ids.ToHashSet();
        foreach (var check in Servers.Concat(CopyServers))
            check.IsChecked = wanted.Contains(check.Server.Id);
        RaiseSection();
    }

    public void SelectCommandServers(IEnumerable<string> ids)
    {
        var wanted = ids.ToHashSet();
        foreach (var check in CommandServers)
            check.IsChecked = wanted.Contains(check.Server.Id);
        RaiseSection();
    }

    /// <summary>
    /// Decided from CopyServers: when all are checked, or the list is empty, everything is
    /// unchecked. A partial or empty selection becomes all checked.
    /// </summary>
    public void ToggleAllServers()
    {
        var select = AllServersSelected != true;
        foreach (var check in Servers.Concat(CopyServers))
            check.IsChecked = select;
        RaiseSection();
    }

    /// <summary>
    /// Blank paths, and paths already present compared ignoring case, are skipped. Items grows as
    /// it goes, so a duplicate within one call is skipped too; the return value is how many were
    /// added.
    /// </summary>
    public int AddPaths(IEnumerable<string> paths)
    {
        var added = 0;
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || Items.Any(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)))
                continue;
            Items.Add(new TransferItem(path));
            added++;
        }
        return added;
    }

    public void RemoveItems(IEnumerable<TransferItem> items)
    {
        // The snapshot allows passing Items itself, which would otherwise change while being
        // enumerated.
        foreach (var item in items.ToList())
            Items.Remove(item);
    }

    public void ToggleAllItems()
    {
        var select = AllItemsSelected != true;
        foreach (var item in Items)
            item.IsSelected = select;
        RaiseSection();
    }

    public async Task RefreshItemsInfoAsync()
    {
        // Refreshes one item at a time over a snapshot, then updates the derived text once.
        foreach (var item in Items.ToList())
            await item.RefreshInfoAsync();
        RaiseSection();
    }

    public async Task<bool> RunCopyAsync()
    {
        // When the destination, selected items or checked targets are empty, nothing runs and
        // false is returned without touching the status.
        var remotePath = SshService.NormalizeRemote(RemotePath);
        var payload = Items.Where(i => i.IsSelected).ToList();
        var targets = CopyTargets;
        if (remotePath.Length == 0 || payload.Count == 0 || targets.Count == 0)
            return false;

        var settings = Global.Settings;
        // Send-missing-only turns overwriting off whatever the checkbox says, and only SendByHash
        // turns on checksum matching.
        var options = new UploadOptions
        {
            Overwrite = OverwriteFiles && !SendMissingOnly,
            Timestamps = PreserveTimestamps,
            Checksum = SendByHash,
        };
        var verify = VerifyChecksums;
        // One hash dictionary is shared by every server in this run and keyed ignoring case, so
        // each local file is hashed at most once for both the upload and the verification.
        var hashes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        ShowStatus("⇪", $"Copying to {targets.Count} server(s)…", WorkspaceStatus.Running);
        // Each server's upload runs in the batch delegate, and verification follows only when that
        // server actually received files.
        var ok = await CopyBatch.RunAsync($"Copy to {remotePath}", targets, async (server, result, ct) =>
        {
            var stats = await SshService.UploadAsync(server, settings, payload, remotePath, options, hashes, result.Report, ct);
            var summary = $"{stats.FilesSent} sent, {stats.FilesUpToDate} up to date, {stats.FilesSkipped} skipped";
            if (verify && stats.Files.Count > 0)
                summary += $", {await SshService.VerifyChecksumsAsync(server, settings, stats.Files, hashes, result.Report, ct)} verified";
            result.Complete(summary);
        });
        ShowStatus(ok ? "✓" : "✗", ok ? "Copy finished" : "Copy failed", ok ? WorkspaceStatus.Succeeded : WorkspaceStatus.Failed);
        return ok;
    }

    public async Task<bool> RunCommandAsync()
    {
        var command = CommandText.Trim();
        var targets = CommandTargets;
        if (command.Length == 0 || targets.Count == 0)
            return false;

        var settings = Global.Settings;
        var useSudo = UseSudo;

        ShowStatus("▶", $"Running on {targets.Count} server(s)…", WorkspaceStatus.Running);
        var ok = await CommandBatch.RunAsync("Command", targets, async (server, result, ct) =>
        {
            // The command text is sent as a script with live output. A non-zero exit throws out of
            // RunScriptAsync, so the delegate does not complete normally for that server.
            var outcome = await SshService.RunScriptAsync(server, settings, command, useSudo, result.Report, ct);
            // Completes with the interruption text if there is one, otherwise with the exit code,
            // such as "exit 0".
            result.Complete(outcome.Interruption ?? $"exit {outcome.ExitCode}");
        });
        ShowStatus(ok ? "✓" : "✗", ok ? "Command finished" : "Command failed", ok ? WorkspaceStatus.Succeeded : WorkspaceStatus.Failed);
        return ok;
    }

    public async Task<bool> RunCheckAsync()
    {
        var targets = SelectedServers;
        if (targets.Count == 0)
            return false;

        var settings = Global.Settings;

        ShowStatus("…", $"Checking {targets.Count} server(s)…", WorkspaceStatus.Checking);
        var ok = await CheckBatch.RunAsync("Check", targets, async (server, result, ct) =>
        {
            // A non-zero exit does not throw here, so the server completes with whatever uname
            // printed, possibly nothing.
            var outcome = await SshService.RunCommandAsync(server, settings, "uname -srm", ct);
            result.Complete(outcome.StdOut.Trim());
        });
        ShowStatus(ok ? "✓" : "✗", ok ? "All servers reachable" : "Some servers failed", ok ? WorkspaceStatus.Succeeded : WorkspaceStatus.Failed);
        return ok;
    }

    /// <summary>
    /// The tooltip defaults to the caption. Every status-dependent property, the tab dimming and
    /// the tab counts are raised together.
    /// </summary>
    public void ShowStatus(string badge, string caption, WorkspaceStatus kind, string? tooltip = null)
    {
        statusBadge = badge ?? "";
        statusCaption = caption ?? "";
        statusTooltip = tooltip ?? statusCaption;
        status = kind;
        OnPropertyChanged(nameof(StatusBadge));
        OnPropertyChanged(nameof(StatusCaption));
        OnPropertyChanged(nameof(StatusCaptionVisibility));
        OnPropertyChanged(nameof(StatusTooltip));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(HasStatus));
        OnPropertyChanged(nameof(IsBusy));
        RaiseDim();
        RaiseTabCounts();
    }

    public void ClearStatus() => ShowStatus("", "", WorkspaceStatus.Idle);

    /// <summary>
    /// Saves only the checked copy and command server ids, and stores the send mode by its property
    /// name.
    /// </summary>
    public WorkspaceState ToState() => new()
    {
        Id = Id,
        Title = Title,
        RemotePath = RemotePath,
        Items = Items.Select(i => new SavedTransferItem { Path = i.Path, IsSelected = i.IsSelected }).ToList(),
        ServerIds = CopyTargets.Select(s => s.Id).ToList(),
        CommandServerIds = CommandTargets.Select(s => s.Id).ToList(),
        CommandText = CommandText,
        UseSudo = UseSudo,
        OverwriteFiles = OverwriteFiles,
        PreserveTimestamps = PreserveTimestamps,
        VerifyChecksums = VerifyChecksums,
        MatchByHash = MatchByHash,
        SendMode = sendMode,
    };

    public void Restore(WorkspaceState state)
    {
        // A null title keeps the current one; other missing values fall back to empty or
        // unchecked.
        Title = state.Title ?? Title;
        RemotePath = state.RemotePath ?? "";
        Items.Clear();
        foreach (var saved in state.Items ?? [])
            Items.Add(new TransferItem(saved.Path) { IsSelected = saved.IsSelected });
        // ServerIds restores the checks of both Servers and CopyServers.
        SelectServers(state.ServerIds ?? []);
        SelectCommandServers(state.CommandServerIds ?? []);
        CommandText = state.CommandText ?? "";
        UseSudo = state.UseSudo;
        OverwriteFiles = state.OverwriteFiles;
        PreserveTimestamps = state.PreserveTimestamps;
        VerifyChecksums = state.VerifyChecksums;
        MatchByHash = state.MatchByHash;
        // An unknown or missing send mode leaves the current mode unchanged.
        if (state.SendMode is nameof(SendEverything) or nameof(SendMissingOnly) or nameof(SendByDate) or nameof(SendByHash))
            SetSendMode(state.SendMode);
    }
}

public enum WorkspaceStatus
{
    Idle,
    Ready,
    Running,
    Running2,
    Checking,
    Succeeded,
    Succeeded2,
    Failed,
    Failed2,
    Cancelled,
}
