/*
 * Holds the data objects that the tabs and the output panel bind to: persisted settings with their
 * recent-value lists, saved command snippets, one live result per server and operation, and one
 * checkbox row per server. The observable types raise change notifications through
 * ObservableObject.Set. Each setter that feeds a derived property also raises that property's
 * name, so bindings on computed text, symbols and brushes refresh. OperationResult collects
 * streamed output under a lock, and its reset methods decide whether a new run keeps or discards
 * the earlier output and remote process ids.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using MultiServerSync.Core;
using MultiServerSync.Services;
using Wpf.Ui.Controls;

namespace MultiServerSync.Models;

/// <summary>Persisted entry of a workspace's file list.</summary>
public sealed class SavedTransferItem { public string Path { get; set; } = ""; public bool IsSelected { get; set; } = true; }

/// <summary>Persisted client settings.</summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "";
    /// <summary>
    /// These initializers are the values a fresh settings object starts with: up to 8 servers at
    /// once, which Workspace passes on as the batch parallelism, 15 s to connect and 900 s per
    /// command.
    /// </summary>
    public int MaxParallel { get; set; } = 8;
    public int ConnectTimeoutSeconds { get; set; } = 15;
    public int CommandTimeoutSeconds { get; set; } = 900;
    public bool OverwriteFiles { get; set; } = false;
    public bool PreserveTimestamps { get; set; } = true;
    public bool VerifyChecksums { get; set; } = true;
    public List<SavedTransferItem> CopyList { get; set; } = new();
    public string LastRemotePath { get; set; } = "";
    /// <summary>
    /// The history lists are ObservableCollections, so the Move, Insert and RemoveAt calls in
    /// PushHistory show up in bound drop-downs without a reload. Workspace pushes the remote path
    /// and the command line into them before each run.
    /// </summary>
    public ObservableCollection<string> RemotePathHistory { get; set; } = new();
    public ObservableCollection<string> CommandHistory { get; set; } = new();
    public ObservableCollection<CommandSnippet> CommandBook { get; set; } = new();
    public string BrowseServerId { get; set; } = "";
    public double WindowWidth { get; set; } = 1180;
    public double WindowHeight { get; set; } = 700;
    public double BoardWidth { get; set; } = 0;
    public double BoardHeight { get; set; } = 0;
    public double LogPanelHeight { get; set; } = 220;
    public bool LogPanelVisible { get; set; } = false;
    public bool KeepOutputLog { get; set; } = false;
    public Dictionary<string, string> GridSort { get; set; } = new();
    public double OutputWidth { get; set; } = 0;
    public double OutputHeight { get; set; } = 0;

    /// <summary>Moves or inserts a value at the top of a recent list and trims the list to the limit.</summary>
    public void PushHistory(ObservableCollection<string> list, string value, int limit = 25)
    {
        // The value is trimmed first, so " ls " and "ls" end up as one entry, and a blank value is
        // ignored. IndexOf compares case-sensitively. Example with [a, b, c]: pushing " b " finds
        // b at 1 and moves it to the front, giving [b, a, c]. With the default limit of 25, a new
        // 26th value goes in front and the last, oldest entry is dropped.
        value = value.Trim();
        if (string.IsNullOrEmpty(value)) return;
        var index = list.IndexOf(value);
        if (index >= 0) list.Move(index, 0); else list.Insert(0, value);
        while (list.Count > limit) list.RemoveAt(list.Count - 1);
    }
}

/// <summary>A saved command with a comment.</summary>
public sealed class CommandSnippet : ObservableObject
{
    private string _comment = "";
    private string _command = "";

    public string Comment { get => _comment; set => Set(ref _comment, value); }
    /// <summary>
    /// Preview is computed from Command, so a real change of Command also raises Preview; Set
    /// returns false for an unchanged value and then nothing is raised. Example: "ls\r\n\r\ncd
    /// /tmp" previews as "ls cd /tmp", because empty pieces between line breaks are dropped.
    /// </summary>
    public string Command { get => _command; set { if (Set(ref _command, value)) OnPropertyChanged(nameof(Preview)); } }
    /// <summary>The command on a single line.</summary>
    public string Preview => string.Join(" ", Command.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
}

/// <summary>The result of one operation on one server, with its live output.</summary>
public sealed class OperationResult : ObservableObject
{
    /// <summary>
    /// Guards only the _output string in Append and ClearOutput, because output lines arrive
    /// through callbacks while a run is going. The Output notification is raised after the lock is
    /// released.
    /// </summary>
    private readonly object _outputLock = new();
    private string? _scope;
    private string _user = "";
    private int _remotePid;
    private int _remoteGroup;
    private bool _interrupted;
    private OperationStatus _status;
    private string _message = "";
    private TimeSpan _duration;
    private string _output = "";

    /// <summary>
    /// Scope is the title of the tab the result belongs to; null or empty leaves Title as the bare
    /// server name.
    /// </summary>
    public OperationResult(ServerEntry server, string? scope = null) { Server = server; Scope = scope; }

    public ServerEntry Server { get; }
    public string? Scope
    {
        get => _scope;
        set
        {
            if (!Set(ref _scope, value)) return;
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(FullTitle));
        }
    }

    /// <summary>
    /// Example: server "web1" with scope "Main" gives "web1 · Main" through Lang.Format.
    /// </summary>
    public string Title => Scope is null or "" ? Server.Name : Lang.Format("{0} · {1}", Server.Name, Scope);
    public string ShortTitle => Server.Name;
    public string FullTitle => Title;
    public string User { get => _user; private set => Set(ref _user, value); }

    /// <summary>
    /// Filled by a command run's callback with the remote process id and group. ResetJob keeps
    /// these values, while Reset sets both back to 0.
    /// </summary>
    public int RemotePid { get => _remotePid; set => Set(ref _remotePid, value); }
    public int RemoteGroup { get => _remoteGroup; set => Set(ref _remoteGroup, value); }
    public bool Interrupted { get => _interrupted; set => Set(ref _interrupted, value); }

    public OperationStatus Status
    {
        get => _status;
        set
        {
            // The derived status properties are raised only on a real change. A new property that
            // reads Status has to be added here, or its binding stays on the old value.
            if (!Set(ref _status, value)) return;
            OnPropertyChanged(nameof(ShortStatus));
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(StatusSymbol));
            OnPropertyChanged(nameof(StatusBrush));
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// StatusText shows Message for finished states, so a Message change raises it as well.
    /// </summary>
    public string Message { get => _message; set { if (Set(ref _message, value)) OnPropertyChanged(nameof(StatusText)); } }
    public TimeSpan Duration { get => _duration; set { if (Set(ref _duration, value)) OnPropertyChanged(nameof(DurationText)); } }

    public string ShortStatus => Status.ToString();
    /// <summary>
    /// Zero means not yet timed and shows nothing. Under a minute shows seconds with one decimal,
    /// e.g. 12.34 s gives "12.3 s". Longer runs use h:mm:ss, so 75 s gives "0:01:15" and 3725 s
    /// gives "1:02:05".
    /// </summary>
    public string DurationText => Duration == TimeSpan.Zero ? ""
        : Duration.TotalSeconds < 60 ? $"{Duration.TotalSeconds:0.0} s"
        : Duration.ToString(@"h\:mm\:ss");
    public string Output => _output;
    public bool IsRunning => Status == OperationStatus.Running;

    /// <summary>
    /// Queued and any state not listed fall back to a plain checkmark; Running shows a clock.
    /// </summary>
    public SymbolRegular StatusSymbol => Status switch
    {
        OperationStatus.Success => SymbolRegular.CheckmarkCircle24,
        OperationStatus.Warning => SymbolRegular.Warning24,
        OperationStatus.Failed => SymbolRegular.DismissCircle24,
        OperationStatus.Skipped => SymbolRegular.ArrowSkipForward24,
        OperationStatus.Running => SymbolRegular.Clock24,
        _ => SymbolRegular.Checkmark24,
    };

    /// <summary>
    /// Running and Queued use the system text brush, so only finished states are coloured.
    /// </summary>
    public Brush StatusBrush => Status switch
    {
        OperationStatus.Success => Brushes.Green,
        OperationStatus.Warning => Brushes.Orange,
        OperationStatus.Failed => Brushes.Red,
        OperationStatus.Skipped => Brushes.SteelBlue,
        _ => SystemColors.WindowTextBrush,
    };

    /// <summary>
    /// Running and Queued show fixed localized texts and ignore Message. Every other state shows
    /// Message, or the enum name when Message is empty.
    /// </summary>
    public string StatusText => Status switch
    {
        OperationStatus.Running => Lang.S("Running …"),
        OperationStatus.Queued => Lang.S("Queued"),
        _ => string.IsNullOrEmpty(Message) ? Status.ToString() : Message,
    };

    public void Append(string line)
    {
        // The first line is stored as it is and each later line gets a newline in front, so the
        // text never begins with a blank line. An empty string passed later still adds a blank
        // separator line.
        lock (_outputLock) _output = _output.Length == 0 ? line : _output + Environment.NewLine + line;
        OnPropertyChanged(nameof(Output));
    }

    /// <summary>Resets the job state for another run but keeps the output.</summary>
    public void ResetJob()
    {
        // Setting Queued raises every status-derived property. Unlike Reset, this keeps Output,
        // RemotePid and RemoteGroup from the previous run.
        Status = OperationStatus.Queued;
        Message = "";
        Interrupted = false;
        Duration = TimeSpan.Zero;
    }

    public void ClearOutput()
    {
        lock (_outputLock) _output = "";
        OnPropertyChanged(nameof(Output));
    }

    /// <summary>Starts another run: the earlier output stays and the header separates the new run.</summary>
    public void StartNextRun(string header)
    {
        ResetJob();
        // The blank line is added only when earlier output exists, so the header of a first run
        // starts at the top. Example: output "old" becomes "old", "", header.
        if (_output.Length > 0) Append("");
        Append(header);
    }

    public void Reset()
    {
        // Full reset for a fresh run: status, message, remote ids, interruption flag, output and
        // duration are all cleared.
        Status = OperationStatus.Queued;
        Message = "";
        RemotePid = 0;
        RemoteGroup = 0;
        Interrupted = false;
        ClearOutput();
        Duration = TimeSpan.Zero;
    }
}

/// <summary>One checkbox row of a server list.</summary>
public sealed class ServerCheck : ObservableObject
{
    private bool _isSelected;

    public ServerCheck(ServerEntry server, bool isSelected)
    {
        Server = server;
        IsSelected = isSelected;
    }

    public ServerEntry Server { get; }
    /// <summary>
    /// Workspace subscribes to each row's PropertyChanged, so toggling a checkbox recomputes that
    /// tab's target counts.
    /// </summary>
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}
