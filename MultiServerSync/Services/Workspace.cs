/*
 * Models one tab of the shell: its checked servers, its local file list, its copy and command
 * options, and a status badge derived from its latest run. Changes reach bindings through
 * RaiseListProperties, which recomputes the stored count texts and then raises a fixed list of
 * derived names whenever items, server rows or the remote path change. The three run methods
 * validate first, capture the current options, push history, and hand a per-server delegate to
 * RunAsync. RunAsync runs that delegate on the matching OperationBatch and turns the tally into
 * the tab status. ToState and Restore save and reload the tab, and Restore expects SyncServers to
 * have built the server rows first.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Windows;
using MultiServerSync.Core;
using MultiServerSync.Models;

namespace MultiServerSync.Services;

/// <summary>One tab: an isolated set of panes (servers, files, options) plus its tab-specific status.</summary>
public sealed partial class Workspace : ObservableObject
{
    /// <summary>
    /// These names are raised together by RaiseListProperties. A new property derived from the
    /// server checks, the items or the remote path has to be added here, or its binding will not
    /// refresh.
    /// </summary>
    private static readonly string[] ListProperties =
    [
        nameof(SelectedServers), nameof(CopyTargets), nameof(CommandTargets), nameof(PaneTitle),
        nameof(SelectionInfo), nameof(PaneEmptyHintVisibility), nameof(TargetsInfo), nameof(CommandTargetsInfo),
        nameof(SelectedSizeInfo), nameof(AllItemsSelected), nameof(AllServersSelected), nameof(TabCounts),
    ];

    private readonly ObservableCollection<ServerCheck> _allServers = [];
    private string _title = "";
    private string _remotePath = "";
    private bool _overwriteFiles;
    private bool _preserveTimestamps;
    private bool _verifyChecksums;
    private bool _matchByDate;
    private bool _matchByHash;
    private bool _sendEverything;
    private bool _sendMissingOnly;
    private bool _sendByDate;
    private bool _sendByHash;
    private string _commandText = "";
    private bool _useSudo;

    public Workspace(string id, string title, bool isMain)
    {
        Id = id;
        Title = title;
        IsMain = isMain;
        // The output panel starts on the summary batch until a run switches it to that run's
        // batch.
        ResultsBatch = SummaryBatch;

        // Adding, removing or clearing items or server rows recomputes the counts and then raises
        // every property of the tab.
        Items.CollectionChanged += (_, _) => { RaiseListProperties(); RaiseSection(); };
        Servers.CollectionChanged += (_, _) => { RaiseListProperties(); RaiseSection(); };
    }

    public string Id { get; }
    public bool IsMain { get; }
    public bool CanClose => !IsMain;   // the main tab stays; every other tab can be closed

    /// <summary>The batches carry the title too, so a summary can name the tab of each result.</summary>
    public string Title
    {
        get => _title;
        set
        {
            // Set returns false for an unchanged title, so the batch scopes are rewritten only on
            // a real change. The chained assignment gives all four batches the same value.
            if (Set(ref _title, value))
                CopyBatch.Scope = CommandBatch.Scope = CheckBatch.Scope = SummaryBatch.Scope = value;
        }
    }
    /// <summary>All servers with this tab's checks; the checked ones are the targets of every run.</summary>
    public ObservableCollection<ServerCheck> Servers => _allServers;
    public ObservableCollection<TransferItem> Items { get; } = [];
    public OperationBatch CopyBatch { get; } = new();
    public OperationBatch CommandBatch { get; } = new();
    public OperationBatch CheckBatch { get; } = new();
    public OperationBatch SummaryBatch { get; } = new();

    /// <summary>The batch the output panel shows: the last run's, or the summary.</summary>
    public OperationBatch ResultsBatch { get => field; private set => Set(ref field, value); }

    /// <summary>
    /// Loads the given batches' results into SummaryBatch and points the output panel at it.
    /// </summary>
    public void ShowSummary(IReadOnlyList<OperationBatch> sources, string what)
    {
        SummaryBatch.Load(sources, what);
        ResultsBatch = SummaryBatch;
    }

    /// <summary>The remote destination folder shared by every pane.</summary>
    public string RemotePath { get => _remotePath; set { if (Set(ref _remotePath, SshService.NormalizeRemote(value ?? ""))) RaiseListProperties(); } }
    public bool OverwriteFiles { get => _overwriteFiles; set => Set(ref _overwriteFiles, value); }
    public bool PreserveTimestamps { get => _preserveTimestamps; set => Set(ref _preserveTimestamps, value); }
    public bool VerifyChecksums { get => _verifyChecksums; set => Set(ref _verifyChecksums, value); }

    /// <summary>
    /// MatchByDate and MatchByHash go into UploadOptions for each copy run and are saved by
    /// ToState.
    /// </summary>
    public bool MatchByDate { get => _matchByDate; set => Set(ref _matchByDate, value); }
    public bool MatchByHash { get => _matchByHash; set => Set(ref _matchByHash, value); }
    public bool SendEverything { get => _sendEverything; set => Set(ref _sendEverything, value); }
    public bool SendMissingOnly { get => _sendMissingOnly; set => Set(ref _sendMissingOnly, value); }
    public bool SendByDate { get => _sendByDate; set => Set(ref _sendByDate, value); }
    public bool SendByHash { get => _sendByHash; set => Set(ref _sendByHash, value); }

    public string CommandText { get => _commandText; set => Set(ref _commandText, value); }
    public bool UseSudo { get => _useSudo; set => Set(ref _useSudo, value); }

    /// <summary>Servers checked in the general server list.</summary>
    public IReadOnlyList<ServerEntry> SelectedServers => Servers.Where(c => c.IsSelected).Select(c => c.Server).ToList();
    /// <summary>Servers selected for file copies and checks.</summary>
    public IReadOnlyList<ServerEntry> CopyTargets => SelectedServers;
    /// <summary>Servers selected for SSH command execution.</summary>
    public IReadOnlyList<ServerEntry> CommandTargets => SelectedServers;

    /// <summary>
    /// Example: the main tab with 6 server rows shows "Main pane (6)".
    /// </summary>
    public string PaneTitle => $"{(IsMain ? "Main pane" : Title)} ({Servers.Count})";
    /// <summary>
    /// The zero case is tested first, so a tab without any servers also shows "No server selected".
    /// Example with 5 rows: 5 checked gives "All 5 servers selected", 2 checked gives "2 of 5
    /// servers selected".
    /// </summary>
    public string SelectionInfo => SelectedServers.Count == 0 ? "No server selected"
        : SelectedServers.Count == Servers.Count ? $"All {SelectedServers.Count} servers selected"
        : $"{SelectedServers.Count} of {Servers.Count} servers selected";
    public Visibility PaneEmptyHintVisibility => Servers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// These are stored, not computed. They hold the texts from the last RaiseListProperties call,
    /// which rewrites them before raising their names.
    /// </summary>
    public string TargetsInfo { get; private set; } = "";
    public string CommandTargetsInfo { get; private set; } = "";

    /// <summary>
    /// Total size of the selected items in the file list. Empty while nothing is selected. Items of
    /// unknown size count as zero.
    /// </summary>
    public string SelectedSizeInfo
    {
        get
        {
            // Negative sizes are clamped to zero before summing. Example: selected items of 1000,
            // -1 and 500 bytes give a total of 1500, formatted by TransferItem.Format.
            var items = Items.Where(i => i.IsSelected).ToList();
            return items.Count == 0 ? "" : $"Selected total: {TransferItem.Format(items.Sum(i => Math.Max(0, i.SizeBytes)))}";
        }
    }

    /// <summary>Header checkbox state: true/false when uniform, null when mixed.</summary>
    public bool? AllItemsSelected
    {
        // Example: no items gives false, 3 of 3 selected gives true, 1 of 3 gives null (mixed),
        // and 0 of 3 gives false.
        get => Items.Count == 0 ? false : Items.All(i => i.IsSelected) ? true : Items.Any(i => i.IsSelected) ? null : false;
    }

    public bool? AllServersSelected
    {
        get
        {
            var checkboxes = Servers.ToList();
            // Works on a snapshot of the rows and uses the same rule as AllItemsSelected: empty
            // means false, all checked true, mixed null, none false.
            return checkboxes.Count == 0 ? false : checkboxes.All(c => c.IsSelected) ? true : checkboxes.Any(c => c.IsSelected) ? null : false;
        }
    }

    // Status badge. Shown in the tab header.
    public string StatusBadge { get; private set; } = "";
    /// <summary>Human-readable sentence beside the badge.</summary>
    public string StatusCaption { get; private set; } = "";
    /// <summary>Derived rather than stored: a stored WPF value would tie the tab itself to WPF.</summary>
    public Visibility StatusCaptionVisibility => string.IsNullOrEmpty(StatusCaption) ? Visibility.Collapsed : Visibility.Visible;
    public string StatusTooltip { get; private set; } = "";
    public string TabCounts { get; private set; } = "";

    public void RaiseTabCounts() => Raise(nameof(TabCounts));
    /// <summary>
    /// Raise is called without a property name, which WPF bindings treat as a change of every
    /// property.
    /// </summary>
    public void RaiseSection() => Raise(null);

    public string TabTooltip { get; private set; } = "";
    public WorkspaceStatus Status { get; private set; }
    public bool HasStatus { get; private set; }
    /// <summary>
    /// True while any of the three run batches reports that it is running; the summary batch is not
    /// included.
    /// </summary>
    public bool IsBusy => CopyBatch.IsRunning || CommandBatch.IsRunning || CheckBatch.IsRunning;
    public bool IsActive { get; internal set; }   // set by the shell; only the selected tab runs at full opacity
    public bool IsTabDimmed => !IsActive && HasStatus;
    /// <summary>
    /// Example: the selected tab shows at 1.0, an inactive tab that has a status at 0.55, and an
    /// inactive tab without one at 0.32.
    /// </summary>
    public double TabOpacity => IsActive ? 1.0 : HasStatus ? 0.55 : 0.32;
    public bool IsTabPickable => IsActive || HasStatus;

    /// <summary>
    /// Called by the shell after IsActive changes, so the opacity, dim and pick properties are
    /// refreshed along with the counts.
    /// </summary>
    public void RaiseDim() { RaiseListProperties(); Raise(null); }

    /// <summary>
    /// Adopt the global server list in every pane: checkbox state is preserved by server ID, new servers
    /// start unchecked and removed servers are dropped.
    /// </summary>
    public void SyncServers(IList<ServerEntry> all)
    {
        // Rebuilds the rows from the given list, then recomputes the counts once the new rows are
        // in place.
        SyncChecks(_allServers, all);
        RaiseListProperties();
    }

    /// <summary>Checks exactly the given servers in the general server list.</summary>
    public void SelectServers(IEnumerable<string> ids)
    {
        // Servers whose id is not in the set are unchecked, and ids with no matching row are
        // ignored. Example: rows A, B, C with ids {C, X} leave only C checked.
        var wanted = ids.ToHashSet();
        foreach (var check in Servers) check.IsSelected = wanted.Contains(check.Server.Id);
    }

    public void ToggleAllServers()
    {
        var checks = Servers.ToList();
        // If every row is already checked, all rows are unchecked; otherwise, including a mixed
        // state, all rows become checked. An empty list changes nothing.
        var all = checks.All(c => c.IsSelected);
        foreach (var check in checks) check.IsSelected = !all;
    }

    /// <returns>The number of paths added (duplicates are skipped).</returns>
    public int AddPaths(IEnumerable<string> paths)
    {
        // Duplicates are matched on TransferItem.FullPath, ignoring case. Because every accepted
        // path is added to the set, a repeat within the same input is skipped as well. Each
        // Items.Add raises CollectionChanged, so the tab refreshes once per added item.
        var existing = Items.Select(i => i.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;

        foreach (var path in paths)
        {
            var item = new TransferItem(path);
            if (!existing.Add(item.FullPath)) continue;
            Items.Add(item);
            added++;
        }
        return added;
    }

    public void RemoveItems(IEnumerable<TransferItem> items)
    {
        // ToList takes a snapshot first, so passing Items itself, or a view of it, does not modify
        // the collection while it is being enumerated.
        foreach (var item in items.ToList()) Items.Remove(item);
    }

    public void ToggleAllItems()
    {
        // Same rule as ToggleAllServers: all selected become deselected, any other state selects
        // all.
        var all = Items.All(i => i.IsSelected);
        foreach (var item in Items) item.IsSelected = !all;
    }

    /// <summary>Measures the local items again in the background and updates item/selection totals once.</summary>
    public async Task RefreshItemsInfoAsync()
    {
        // Works on a snapshot of the list and refreshes up to 4 items at a time on the thread
        // pool. The counts are raised once, after the await resumes on the caller's context.
        var items = Items.ToList();
        await Task.Run(() => Parallel.ForEach(items, new() { MaxDegreeOfParallelism = 4 }, i => i.Refresh()));
        RaiseListProperties();
    }

    /// <summary>Upload the selected items to the selected copy targets. Copies only; no commands are executed.</summary>
    public Task<bool> RunCopyAsync()
    {
        // The checks run in order: no target, then no selected item, then a copy already running.
        // The first one that fails declines the run with its reason.
        var targets = CopyTargets;
        var payload = Items.Where(i => i.IsSelected).ToList();

        if (targets.Count == 0)
            return Decline("Копирование не начато: не отмечен ни один сервер.");
        if (payload.Count == 0)
            return Decline("Копирование не начато: в списке файлов ничего не отмечено.");
        if (CopyBatch.IsRunning)
            return Decline("Копирование не начато: предыдущее ещё идёт.");

        // Settings, path, checksum flag and options are captured before the run starts, so edits
        // made while it runs do not affect servers still waiting.
        var settings = Settings;
        var remotePath = RemotePath;
        var verify = VerifyChecksums;
        var options = new UploadOptions(OverwriteFiles, PreserveTimestamps, MatchByDate, MatchByHash);
        // A single dictionary is handed to every server's upload and checksum verification in this
        // run.
        var localHashes = new ConcurrentDictionary<string, string>();
        // The path is pushed into the history and the settings are saved before any server is
        // contacted.
        settings.PushHistory(settings.RemotePathHistory, remotePath);
        AppState.Current.SaveSettings();

        return RunAsync(CopyBatch, "копирование", targets, async (server, result, ct) =>
        {
            // Output lines go straight into the result, and each upload step replaces the result's
            // message with a short phase name.
            var stats = await SshService.UploadAsync(server, settings, payload, remotePath, options, localHashes,
                result.Append, ct, step => result.Message = step switch
                {
                    UploadStep.Connecting => "подключение",
                    UploadStep.CheckingHashes => "сверка содержимого",
                    UploadStep.CheckingDates => "сверка дат",
                    _ => "копирование",
                });
            var message = $"отправлено {stats.FilesSent} · актуальных {stats.FilesUpToDate} · пропущено {stats.FilesSkipped}";
            // Verification runs only when it is enabled and the upload reported files. Example: 10
            // files with 8 verified marks the result Failed and adds a mismatch count of 2 to the
            // message.
            if (verify && stats.Files.Count > 0)
            {
                result.Message = "сверка контрольных сумм";
                var verified = await SshService.VerifyChecksumsAsync(server, settings, stats.Files, localHashes, result.Append, ct);
                if (verified < stats.Files.Count)
                {
                    result.Status = OperationStatus.Failed;
                    message += $" · не сошлось с контрольной суммой: {stats.Files.Count - verified}";
                }
            }
            // The final message always replaces the last phase name, even after a failed
            // verification.
            result.Message = message;
        });
    }

    /// <summary>Run the command, with or without sudo, on the selected command targets.</summary>
    public Task<bool> RunCommandAsync()
    {
        var targets = CommandTargets;
        // The trimmed text is what runs, and the history receives CommandText, which PushHistory
        // trims as well.
        var command = CommandText.Trim();

        if (targets.Count == 0)
            return Decline("Команда не запущена: не отмечен ни один сервер.");
        if (command.Length == 0)
            return Decline("Команда не запущена: сначала введите команду.");
        if (CommandBatch.IsRunning)
            return Decline("Команда не запущена: предыдущая ещё выполняется.");

        var settings = Settings;
        var useSudo = UseSudo;
        settings.PushHistory(settings.CommandHistory, CommandText);
        AppState.Current.SaveSettings();
        // The batch records whether sudo was used for this run.
        CommandBatch.UsedSudo = useSudo;

        return RunAsync(CommandBatch, "команда", targets, async (server, result, ct) =>
        {
            var outcome = await SshService.RunScriptAsync(server, settings, command, useSudo, result.Append, ct,
                (pid, group) => { result.RemotePid = pid; result.RemoteGroup = group; });
            result.Append(outcome.StdErr);
            // Success needs exit code 0 and no interruption. The message shows the interruption
            // text if there is one, otherwise the exit code.
            result.Status = outcome.ExitCode == 0 && outcome.Interruption is null ? OperationStatus.Success : OperationStatus.Failed;
            result.Message = outcome.Interruption ?? $"код выхода {outcome.ExitCode}";
        });
    }

    /// <summary>Checks that each selected copy target answers over SSH.</summary>
    public Task<bool> RunCheckAsync()
    {
        var targets = CopyTargets;

        if (targets.Count == 0)
            return Decline("Проверка не начата: не отмечен ни один сервер.");
        if (CheckBatch.IsRunning)
            return Decline("Проверка не начата: предыдущая ещё идёт.");

        var settings = Settings;

        return RunAsync(CheckBatch, "проверка", targets, async (server, result, ct) =>
        {
            // A fixed "uname -a" serves as the reachability probe, and its trimmed standard output
            // becomes the result message.
            var outcome = await SshService.RunCommandAsync(server, settings, "uname -a", ct);
            result.Append(outcome.StdOut);
            result.Append(outcome.StdErr);
            result.Status = outcome.ExitCode == 0 ? OperationStatus.Success : OperationStatus.Failed;
            result.Message = outcome.StdOut.Trim();
        });
    }

    /// <summary>
    /// Always reads the current application settings rather than a copy kept by the tab.
    /// </summary>
    private static AppSettings Settings => AppState.Current.Settings;

    /// <summary>The tab declines a run at once: the reason goes to the log, which is shown.</summary>
    private Task<bool> Decline(string reason)
    {
        // Logs a warning under the tab's title, asks the shell to show the log, and returns false
        // without touching any batch.
        AppLog.Warn(reason, Title);
        AppState.Current.RequestLog();
        return Task.FromResult(false);
    }

    /// <summary>Shows the batch in the output panel, runs it and sets the tab's status from its results.</summary>
    private async Task<bool> RunAsync(OperationBatch batch, string title, IReadOnlyList<ServerEntry> targets, ServerWork work)
    {
        // Brings the terminal forward and shows this batch before the run starts, so live output
        // is visible from the first line.
        AppState.Current.RequestTerminal();
        ResultsBatch = batch;
        ShowStatus("…", title + ": серверов " + targets.Count, WorkspaceStatus.Running);
        AppLog.Info($"Начато: {title}, серверов {targets.Count}.", Title);

        // Runs the delegate on every target, with at most MaxParallel servers at once.
        await batch.RunAsync(title, targets, Settings.MaxParallel, work);

        // Only Success counts as succeeded, so Warning, Failed and Skipped results make the run
        // partial. Example: 5 of 5 gives ✓ and Success, 3 of 5 gives ! and Partial, 0 of 5 gives !
        // and Failed.
        var succeeded = batch.Results.Count(r => r.Status == OperationStatus.Success);
        var total = batch.Results.Count;
        var tally = $"{title}: успешно {succeeded} из {total}.";
        if (succeeded == total)
        {
            ShowStatus("✓", tally, WorkspaceStatus.Success);
            AppLog.Success(tally, Title);
        }
        else
        {
            ShowStatus("!", tally, succeeded == 0 ? WorkspaceStatus.Failed : WorkspaceStatus.Partial);
            AppLog.Warn(tally, Title);
        }
        // True means the run took place, whatever its results; only Decline returns false.
        return true;
    }

    public void ShowStatus(string badge, string caption, WorkspaceStatus kind, string? tooltip = null)
    {
        StatusBadge = badge;
        StatusCaption = caption;
        // The tooltip falls back to the caption, and the tab tooltip puts the title in front, e.g.
        // "Main: copy: 3 of 5".
        StatusTooltip = tooltip ?? caption;
        TabTooltip = string.IsNullOrEmpty(StatusTooltip) ? Title : $"{Title}: {StatusTooltip}";
        Status = kind;
        HasStatus = true;
        Raise(null);
    }

    public void ClearStatus()
    {
        StatusBadge = "";
        StatusCaption = "";
        StatusTooltip = "";
        TabTooltip = Title;
        // default is the enum's zero value, with HasStatus false so the tab dims to the no-status
        // opacity.
        Status = default;
        HasStatus = false;
        Raise(null);
    }

    /// <summary>
    /// Stores selected servers by id, so Restore can match them against rows rebuilt later from the
    /// server list.
    /// </summary>
    public WorkspaceState ToState() => new()
    {
        Id = Id,
        Title = Title,
        IsMain = IsMain,
        RemotePath = RemotePath,
        CommandText = CommandText,
        UseSudo = UseSudo,
        OverwriteFiles = OverwriteFiles,
        PreserveTimestamps = PreserveTimestamps,
        VerifyChecksums = VerifyChecksums,
        MatchByDate = MatchByDate,
        MatchByHash = MatchByHash,
        CopyList = Items.Select(i => new SavedTransferItem { Path = i.FullPath, IsSelected = i.IsSelected }).ToList(),
        SelectedServerIds = SelectedServers.Select(s => s.Id).ToList(),
    };

    public void Restore(WorkspaceState state)
    {
        // Title is set first so the batch scopes follow it, and RemotePath is normalised again
        // through its setter.
        Title = state.Title;
        RemotePath = state.RemotePath;
        CommandText = state.CommandText;
        UseSudo = state.UseSudo;
        OverwriteFiles = state.OverwriteFiles;
        PreserveTimestamps = state.PreserveTimestamps;
        VerifyChecksums = state.VerifyChecksums;
        MatchByDate = state.MatchByDate;
        MatchByHash = state.MatchByHash;

        // Each cleared or added item raises the tab's refresh through CollectionChanged.
        Items.Clear();
        foreach (var saved in state.CopyList)
            Items.Add(new TransferItem(saved.Path) { IsSelected = saved.IsSelected });

        // This only checks rows that already exist, so SyncServers has to run before Restore, or
        // the saved selection is lost.
        SelectServers(state.SelectedServerIds);
    }

    private void SyncChecks(ObservableCollection<ServerCheck> checks, IList<ServerEntry> all)
    {
        // Selected ids are captured before Clear, so checks survive the rebuild by id. Example: A
        // checked and B unchecked, with a new list B, C, A, gives B unchecked, C unchecked (new)
        // and A checked.
        var selected = checks.Where(c => c.IsSelected).Select(c => c.Server.Id).ToHashSet();
        checks.Clear();
        foreach (var server in all)
        {
            var check = new ServerCheck(server, selected.Contains(server.Id));
            // Every row change, including IsSelected, recomputes the counts and raises the list
            // properties.
            check.PropertyChanged += (_, _) => RaiseListProperties();
            checks.Add(check);
        }
    }

    private void RaiseListProperties()
    {
        var copyTargets = CopyTargets;
        var commandTargets = CommandTargets;
        // Example: 3 selected items and 2 checked servers give "3 item(s) → 2 server(s)". Without
        // checked servers both target texts are empty.
        TargetsInfo = copyTargets.Count == 0 ? "" : $"{Items.Count(i => i.IsSelected)} item(s) → {copyTargets.Count} server(s)";
        CommandTargetsInfo = commandTargets.Count == 0 ? "" : $"{commandTargets.Count} server(s)";
        // The tab header shows the number of items in the list, selected or not, and nothing for
        // an empty list.
        TabCounts = Items.Count == 0 ? "" : Items.Count.ToString();
        foreach (var name in ListProperties) Raise(name);
    }
}
