using System.Collections.ObjectModel;
using System.Windows;
using MultiServerSync.Core;
using MultiServerSync.Models;

namespace MultiServerSync.Services;

/// <summary>One tab: an isolated set of panes (servers, files, options) plus its tab-specific status.</summary>
public sealed partial class Workspace : ObservableObject
{
    private static readonly string[] ListProperties =
    [
        nameof(SelectedServers), nameof(CopyTargets), nameof(CommandTargets), nameof(PaneTitle),
        nameof(SelectionInfo), nameof(PaneEmptyHintVisibility), nameof(TargetsInfo), nameof(CommandTargetsInfo),
        nameof(CommandSizeInfo), nameof(AllItemsSelected), nameof(AllServersSelected), nameof(TabCounts),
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
        CopyBatch = new OperationBatch(Servers, this);
        CommandBatch = new OperationBatch(Servers, this);
        CheckBatch = new OperationBatch(CopyServers, this);
        SummaryBatch = new OperationBatch(Servers, this);
        ResultsBatch = SummaryBatch;

        Items.CollectionChanged += (_, _) => { RaiseListProperties(); RaiseSection(); };
        CopyServers.CollectionChanged += (_, _) => RaiseListProperties();
        CommandServers.CollectionChanged += (_, _) => RaiseListProperties();
        Servers.CollectionChanged += (_, _) => { RaiseListProperties(); RaiseSection(); };
    }

    public string Id { get; }
    public bool IsMain { get; }
    public bool CanClose => !IsMain;   // the main tab stays; every other tab can be closed

    public string Title { get => _title; set => Set(ref _title, value); }
    public ObservableCollection<ServerCheck> CopyServers { get; } = [];
    public ObservableCollection<ServerCheck> CommandServers { get; } = [];
    /// <summary>All servers, independent of the copy and command panes.</summary>
    public ObservableCollection<ServerCheck> Servers => _allServers;
    public ObservableCollection<TransferItem> Items { get; } = [];
    public OperationBatch CopyBatch { get; }
    public OperationBatch CommandBatch { get; }
    public OperationBatch CheckBatch { get; }
    public OperationBatch SummaryBatch { get; }
    public OperationBatch ResultsBatch { get; }
    public void ShowSummary(IReadOnlyList<OperationBatch> sources, string what) => SummaryBatch.Load(sources, what);

    /// <summary>The remote destination folder shared by every pane.</summary>
    public string RemotePath { get => _remotePath; set { if (Set(ref _remotePath, FileActions.NormalizeRemotePath(value ?? ""))) RaiseListProperties(); } }
    public bool OverwriteFiles { get => _overwriteFiles; set => Set(ref _overwriteFiles, value); }
    public bool PreserveTimestamps { get => _preserveTimestamps; set => Set(ref _preserveTimestamps, value); }
    public bool VerifyChecksums { get => _verifyChecksums; set => Set(ref _verifyChecksums, value); }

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
    public IReadOnlyList<ServerEntry> CopyTargets => CopyServers.Where(c => c.IsSelected).Select(c => c.Server).ToList();
    /// <summary>Servers selected for SSH command execution.</summary>
    public IReadOnlyList<ServerEntry> CommandTargets => CommandServers.Where(c => c.IsSelected).Select(c => c.Server).ToList();

    public string PaneTitle => $"{(IsMain ? "Main pane" : Title)} ({Servers.Count})";
    public string SelectionInfo => SelectedServers.Count == 0 ? "No server selected"
        : SelectedServers.Count == Servers.Count ? $"All {SelectedServers.Count} servers selected"
        : $"{SelectedServers.Count} of {Servers.Count} servers selected";
    public Visibility PaneEmptyHintVisibility => Servers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public string TargetsInfo { get; private set; } = "";
    public string CommandTargetsInfo { get; private set; } = "";

    /// <summary>
    /// Total size of the selected items in the file list. Empty while nothing is selected. Items without a
    /// known size are measured here and the result is cached on the item.
    /// </summary>
    public string CommandSizeInfo
    {
        get
        {
            var items = Items.Where(i => i.IsSelected).ToList();
            return items.Count == 0 ? "" : Lang.Format("Selected total: {0}", FileActions.FormatSize(items.Sum(i => i.DataBytes ??= FileActions.GetPathSize(i.Path))));
        }
    }

    /// <summary>Header checkbox state: true/false when uniform, null when mixed.</summary>
    public bool? AllItemsSelected
    {
        get => Items.Count == 0 ? false : Items.All(i => i.IsSelected) ? true : Items.Any(i => i.IsSelected) ? null : false;
    }

    public bool? AllServersSelected
    {
        get
        {
            var checkboxes = Servers.ToList();
            return checkboxes.Count == 0 ? false : checkboxes.All(c => c.IsSelected) ? true : checkboxes.Any(c => c.IsSelected) ? null : false;
        }
    }

    // Status badge. Shown in the tab header.
    public string StatusBadge { get; private set; } = "";
    /// <summary>Human-readable sentence beside the badge.</summary>
    public string StatusCaption { get; private set; } = "";
    public Visibility StatusCaptionVisibility { get; private set; } = Visibility.Collapsed;
    public string StatusTooltip { get; private set; } = "";
    public string TabCounts { get; private set; } = "";

    public void RaiseTabCounts() => OnPropertyChanged(nameof(TabCounts));
    public void RaiseSection() => OnPropertyChanged(null);

    public string TabTooltip { get; private set; } = "";
    public WorkspaceStatus Status { get; private set; }
    public bool HasStatus { get; private set; }
    public bool IsBusy { get; private set; }
    public bool IsActive { get; internal set; }   // set by the shell; only the selected tab runs at full opacity
    public bool IsTabDimmed => !IsActive && HasStatus;
    public double TabOpacity => IsActive ? 1.0 : HasStatus ? 0.55 : 0.32;
    public bool IsTabPickable => IsActive || HasStatus;

    public void RaiseDim() { RaiseListProperties(); OnPropertyChanged(null); }

    /// <summary>
    /// Adopt the global server list in every pane: checkbox state is preserved by server ID, new servers
    /// start unchecked and removed servers are dropped.
    /// </summary>
    public void SyncServers(IList<ServerEntry> all)
    {
        SyncChecks(_allServers, all);
        SyncChecks(CopyServers, all);
        SyncChecks(CommandServers, all);
        RaiseListProperties();
    }

    /// <summary>Checks exactly the given servers in the general server list.</summary>
    public void SelectServers(IEnumerable<string> ids)
    {
        var wanted = ids.ToHashSet();
        foreach (var check in Servers) check.IsSelected = wanted.Contains(check.Server.Id);
    }

    public void SelectCommandServers(IEnumerable<string> ids) { var wanted = ids.ToHashSet(); foreach (var check in CommandServers) check.IsSelected = wanted.Contains(check.Server.Id); }

    public void ToggleAllServers()
    {
        var checks = Servers.ToList();
        var all = checks.All(c => c.IsSelected);
        foreach (var check in checks) check.IsSelected = !all;
    }

    /// <returns>The number of paths added (duplicates are skipped).</returns>
    public int AddPaths(IEnumerable<string> paths)
    {
        var existing = Items.Select(i => i.NormPath).ToHashSet();
        var added = 0;

        foreach (var path in paths)
        {
            var item = new TransferItem(path);
            if (!existing.Add(item.NormPath)) continue;
            item.ProbeDisk();
            Items.Add(item);
            added++;
        }
        return added;
    }

    public void RemoveItems(IEnumerable<TransferItem> items)
    {
        foreach (var item in items.ToList()) Items.Remove(item);
    }

    public void ToggleAllItems()
    {
        var all = Items.All(i => i.IsSelected);
        foreach (var item in Items) item.IsSelected = !all;
    }

    /// <summary>Measures missing local item sizes in the background and updates item/selection totals once.</summary>
    public async Task RefreshItemsInfoAsync()
    {
        var missing = Items.Where(i => i.DataBytes is null).ToList();
        if (missing.Count == 0) { RaiseListProperties(); return; }
        await Task.Run(() => Parallel.ForEach(missing, new() { MaxDegreeOfParallelism = 4 },
            i => i.DataBytes ??= FileActions.GetPathSize(i.Path)));
        RaiseListProperties();
    }

    /// <summary>Upload the selected items to the selected copy targets. Copies only; no commands are executed.</summary>
    public async Task<bool> RunCopyAsync()
    {
        var targets = CopyTargets;
        var payload = Items.Where(i => i.IsSelected).ToList();

        if (targets.Count == 0)
        {
            ShowStatus("!", Lang.S("Copy command cannot run because no server is selected."), WorkspaceStatus.Error);
            return false;
        }
        if (payload.Count == 0)
        {
            ShowStatus("!", Lang.S("Select one or more objects in the file list to copy first."), WorkspaceStatus.Error);
            return false;
        }

        var settings = Settings;
        var remotePath = RemotePath;
        var verify = VerifyChecksums;
        var options = new UploadOptions
        {
            Overwrite = OverwriteFiles,
            PreserveTimestamps = PreserveTimestamps,
            MatchByDate = MatchByDate,
            MatchByHash = MatchByHash,
            SendEverything = SendEverything,
            SendMissingOnly = SendMissingOnly,
            SendByDate = SendByDate,
            SendByHash = SendByHash,
        };

        IsBusy = true;
        ShowStatus("…", Lang.S("Copying files …"), WorkspaceStatus.Running);
        try
        {
            await CopyBatch.RunAsync(Lang.S("Copy files"), targets, settings.MaxParallel, async (server, result, ct) =>
            {
                var stats = await SshService.UploadAsync(server, payload, remotePath, options, settings, line => result.Append(line), ct);
                result.Status = stats.NotSent > 0 ? OperationStatus.Failed
                    : stats.Sent == 0 && stats.Skipped > 0 ? OperationStatus.Skipped
                    : OperationStatus.Success;
                result.Message = Lang.Format("{0} sent · {1} skipped · {2} not sent", stats.Sent, stats.Skipped, stats.NotSent);
                if (verify && stats.NotSent == 0)
                {
                    var mismatches = await SshService.VerifyAsync(server, payload, remotePath, settings, ct);
                    if (mismatches > 0)
                    {
                        result.Status = OperationStatus.Warning;
                        result.Message = Lang.Format("{0} file(s) differ after the upload", mismatches);
                    }
                }
            });
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(IsBusy));
        }
        return FinishRun(CopyBatch);
    }

    /// <summary>Run the command, with or without sudo, on the selected command targets.</summary>
    public async Task<bool> RunCommandAsync()
    {
        var targets = CommandTargets;
        var command = CommandText.Trim();

        if (targets.Count == 0)
        {
            ShowStatus("!", Lang.S("The command cannot be started because no server is selected."), WorkspaceStatus.Error);
            return false;
        }
        if (command.Length == 0)
        {
            ShowStatus("!", Lang.S("Enter a command first."), WorkspaceStatus.Error);
            return false;
        }

        var settings = Settings;
        var useSudo = UseSudo;

        IsBusy = true;
        ShowStatus("…", Lang.S("Running command …"), WorkspaceStatus.Running);
        try
        {
            await CommandBatch.RunAsync(Lang.S("Run command"), targets, settings.MaxParallel, async (server, result, ct) =>
            {
                var outcome = await SshService.RunCommandAsync(server, command, useSudo, settings.CommandTimeoutSeconds, line => result.Append(line), ct);
                result.Status = outcome.ExitCode == 0 ? OperationStatus.Success : OperationStatus.Failed;
                result.Message = Lang.Format("Exit {0}", outcome.ExitCode);
            });
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(IsBusy));
        }
        return FinishRun(CommandBatch);
    }

    /// <summary>Checks that each selected copy target answers over SSH.</summary>
    public async Task<bool> RunCheckAsync()
    {
        var targets = CopyTargets;

        if (targets.Count == 0)
        {
            ShowStatus("!", Lang.S("Check command cannot run because no server is selected."), WorkspaceStatus.Error);
            return false;
        }

        var settings = Settings;

        IsBusy = true;
        ShowStatus("…", Lang.S("Checking servers …"), WorkspaceStatus.Running);
        try
        {
            await CheckBatch.RunAsync(Lang.S("Check servers"), targets, settings.MaxParallel, async (server, result, ct) =>
            {
                var outcome = await SshService.CheckAsync(server, settings.ConnectTimeoutSeconds, ct);
                result.Status = outcome.ExitCode == 0 ? OperationStatus.Success : OperationStatus.Failed;
                result.Message = outcome.Output.Trim();
            });
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(IsBusy));
        }
        return FinishRun(CheckBatch);
    }

    public void ShowStatus(string badge, string caption, WorkspaceStatus kind, string? tooltip = null)
    {
        StatusBadge = badge;
        StatusCaption = caption;
        StatusCaptionVisibility = string.IsNullOrEmpty(caption) ? Visibility.Collapsed : Visibility.Visible;
        StatusTooltip = tooltip ?? caption;
        TabTooltip = string.IsNullOrEmpty(StatusTooltip) ? Title : $"{Title}: {StatusTooltip}";
        Status = kind;
        HasStatus = true;
        OnPropertyChanged(null);
    }

    public void ClearStatus()
    {
        StatusBadge = "";
        StatusCaption = "";
        StatusCaptionVisibility = Visibility.Collapsed;
        StatusTooltip = "";
        TabTooltip = Title;
        Status = default;
        HasStatus = false;
        OnPropertyChanged(null);
    }

    public WorkspaceState ToState() => new()
    {
        Id = Id,
        Title = Title,
        RemotePath = RemotePath,
        CommandText = CommandText,
        UseSudo = UseSudo,
        OverwriteFiles = OverwriteFiles,
        PreserveTimestamps = PreserveTimestamps,
        VerifyChecksums = VerifyChecksums,
        Items = Items.Select(i => new SavedTransferItem { Path = i.Path, IsSelected = i.IsSelected }).ToList(),
        CopyServerIds = CopyServers.Where(c => c.IsSelected).Select(c => c.Server.Id).ToList(),
        CommandServerIds = CommandServers.Where(c => c.IsSelected).Select(c => c.Server.Id).ToList(),
    };

    public void Restore(WorkspaceState state)
    {
        Title = state.Title;
        RemotePath = state.RemotePath;
        CommandText = state.CommandText;
        UseSudo = state.UseSudo;
        OverwriteFiles = state.OverwriteFiles;
        PreserveTimestamps = state.PreserveTimestamps;
        VerifyChecksums = state.VerifyChecksums;

        Items.Clear();
        foreach (var saved in state.Items)
            Items.Add(new TransferItem(saved.Path) { IsSelected = saved.IsSelected });

        var copyIds = state.CopyServerIds.ToHashSet();
        foreach (var check in CopyServers) check.IsSelected = copyIds.Contains(check.Server.Id);
        SelectCommandServers(state.CommandServerIds);
    }

    private void SyncChecks(ObservableCollection<ServerCheck> checks, IList<ServerEntry> all)
    {
        var selected = checks.Where(c => c.IsSelected).Select(c => c.Server.Id).ToHashSet();
        checks.Clear();
        foreach (var server in all)
        {
            var check = new ServerCheck(server, selected.Contains(server.Id));
            check.PropertyChanged += (_, _) => RaiseListProperties();
            checks.Add(check);
        }
    }

    private bool FinishRun(OperationBatch batch)
    {
        var succeeded = batch.AllSucceeded;
        ShowStatus(succeeded ? "✓" : "!",
            succeeded ? Lang.S("Completed.") : Lang.S("Completed with errors."),
            succeeded ? WorkspaceStatus.Success : WorkspaceStatus.Error);
        return succeeded;
    }

    private void RaiseListProperties()
    {
        var copyTargets = CopyTargets;
        var commandTargets = CommandTargets;
        TargetsInfo = copyTargets.Count == 0 ? "" : Lang.Format("{0} item(s) → {1} server(s)", Items.Count(i => i.IsSelected), copyTargets.Count);
        CommandTargetsInfo = commandTargets.Count == 0 ? "" : Lang.Format("{0} server(s)", commandTargets.Count);
        TabCounts = Items.Count == 0 ? "" : Items.Count.ToString();
        foreach (var name in ListProperties) OnPropertyChanged(name);
    }
}
