/*
 * Holds the app's process-wide state in one instance: the server list, the workspaces, the
 * settings, and the active workspace and section. Load prepares the data folders, replays the
 * saved log files into AppLog, then reads servers, settings and workspaces in that order. Saves go
 * through SaveServers, SaveSettings and SaveWorkspaces. Each writes inside a WriteFences scope,
 * leaves a copy in a "backup_" folder named by a time stamp, and then lets BackupStore prune old
 * backups. UI edits only set a dirty flag through MarkDirty, and SaveIfDirty writes them later,
 * while adding, moving and removing a workspace save at once.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using MultiServerSync.Core;
using MultiServerSync.Models;

namespace MultiServerSync.Services;

/// <summary>
/// Current is the one shared instance, and every member below works on its collections.
/// </summary>
public sealed class AppState : ObservableObject
{
    public static AppState Current { get; } = new();

    public ObservableCollection<ServerEntry> Servers { get; } = [];
    public ObservableCollection<Workspace> Workspaces { get; } = [];
    /// <summary>
    /// Created once and filled in place by Settings.Load, so any code holding this reference sees
    /// the loaded values.
    /// </summary>
    public AppSettings Settings { get; } = new();

    // Global, not per workspace: "Keep every log to a file" is one
    // setting (the same as AppSettings.KeepFullLog, mirrored here
    // and saved with settings.json). Grids and windows read this.
    public bool KeepOutputLog
    {
        // The value lives in Settings; this property keeps no field of its own.
        get => Settings.KeepFullLog;
        set
        {
            bool keep = Settings.KeepFullLog;
            // An unchanged value returns before anything is saved, so Load assigning the same
            // value writes nothing.
            if (keep == value)
                return;

            Settings.KeepFullLog = value;
            SetValue(ref keep, value, nameof(KeepOutputLog));
            // Every real change writes the settings file at once, which also starts its background
            // backup.
            SaveSettings();
        }
    }

    private Workspace? activeWorkspace;
    public Workspace? ActiveWorkspace
    {
        get => activeWorkspace;
        set
        {
            // ActiveWorkspaceChanged fires only when SetValue returns true, so assigning the same
            // workspace again raises nothing.
            if (SetValue(ref activeWorkspace, value, nameof(ActiveWorkspace)))
                ActiveWorkspaceChanged?.Invoke(value!);
        }
    }

    public event Action<Workspace>? ActiveWorkspaceChanged;

    // Raised when another part of the app asks for the terminal.
    public event Action? TerminalRequested;

    // The same handoff, but for the log window.
    public event Action? LogRequested;

    /// <summary>
    /// Both requests only raise their events, and with no subscriber nothing happens.
    /// </summary>
    public void RequestTerminal() => TerminalRequested?.Invoke();
    public void RequestLog() => LogRequested?.Invoke();

    private AppSection section = AppSection.Actions;
    public AppSection Section
    {
        get => section;
        set => SetValue(ref section, value, nameof(Section));
    }

    /// <summary>
    /// First throws if no workspace has IsMain set, and AddWorkspace depends on this lookup.
    /// </summary>
    public Workspace MainWorkspace => Workspaces.First(w => w.IsMain);

    // The servers behind the selected row(s) — what the bottom
    // buttons act on.
    public IReadOnlyList<ServerEntry> SelectedServers =>
        Servers.Where(server => server.Selected).ToList();

    /// <summary>
    /// MarkDirty sets this flag, SaveWorkspaces clears it, and SaveIfDirty reads it.
    /// </summary>
    private bool dirty;

    public void Load()
    {
        // The data folders and today's output-log folder exist before anything is read, and old
        // output logs are cleaned up first.
        Files.EnsureDataStore();
        Files.EnsureOutputLogsDay(DateTime.Now);
        Files.CleanupOldOutputLogs();
        // The ".old" file is replayed before the current one. Each AppLog.Write inserts at the
        // top, so reading oldest first leaves the newest line on top, and Write's cap of 1200
        // keeps only the most recent lines.
        ReadLog(Files.AppLog + ".old");
        ReadLog(Files.AppLog);

        // The list is emptied first, so a second Load replaces it rather than appending to it.
        Servers.Clear();
        if (File.Exists(Files.Servers))
        {
            try
            {
                // A null result from the deserializer counts as an empty array.
                foreach (ServerEntry server in JsonSerializer.Deserialize<ServerEntry[]>(
                             File.ReadAllText(Files.Servers), Files.JsonOptions) ?? [])
                {
                    // Each loaded server has StripHost applied and gets a handler, so any later
                    // property change marks the state dirty.
                    server.StripHost();
                    server.PropertyChanged += (_, _) => MarkDirty();
                    Servers.Add(server);
                }
            }
            catch (Exception exception)
            {
                // Any read or parse failure is logged, and loading goes on with settings and
                // workspaces.
                AppLog.Error($"Could not read servers.json: {exception.Message}");
            }
        }

        Settings.Load();

        // The log's "Keep every log to a file" setting is this flag.
        KeepOutputLog = Settings.KeepFullLog;

        // Workspaces load last, after servers and settings.
        LoadWorkspaces();
    }

    public Workspace AddWorkspace(string? title = null)
    {
        // A blank or whitespace title gets a numbered default: with two workspaces and the
        // fallback text, the new one is "Workspace 3". Any other title is trimmed.
        string applied = string.IsNullOrWhiteSpace(title)
            ? string.Format(Text.String("workspace.new", "Workspace {0}"),
                Workspaces.Count + 1)
            : title.Trim();

        Workspace workspace = new()
        {
            Title = applied,
            HostMode = HostMode.Rename,
        };

        // Every child workspace gets the SAME target list: a
        // deep copy of the main workspace's, taken at creation.
        // It is independent copy (its own rows, host names and
        // selection), not the main's — later changes to either
        // side do not carry over.
        for (int i = 0; i < MainWorkspace.Servers.Count; i++)
        {
            ServerEntry source = MainWorkspace.Servers[i];
            // `with { }` makes a shallow copy of the record. Host is then set to the server's Name
            // and Id is cleared, so the copy carries no Id from its source.
            ServerEntry copy = source with { };
            copy.Host = copy.Name;
            copy.Id = null;
            copy.Selected = source.Selected;
            // Each copy marks the state dirty on any change, the same as the rows loaded from
            // servers.json.
            copy.PropertyChanged += (_, _) => MarkDirty();
            workspace.Servers.Add(copy);
        }

        // The workspace is added and saved before it becomes active, so ActiveWorkspaceChanged
        // handlers already find it in Workspaces and on disk.
        Workspaces.Add(workspace);
        SaveWorkspaces();
        ActiveWorkspace = workspace;
        return workspace;
    }

    public bool MoveWorkspace(Workspace dragged, Workspace target)
    {
        // Dropping a workspace on itself, or using one that is not in the list, changes nothing
        // and returns false.
        if (dragged == target)
            return false;

        int from = Workspaces.IndexOf(dragged);
        int to = Workspaces.IndexOf(target);
        if (from < 0 || to < 0 || from == to)
            return false;

        // Array first (it rewrites workspaces.json), then the list,
        // so a save during the move reads a settled order.
        Files.MoveWorkspaceKeys(dragged.saveKeys(), target.saveKeys());
        // ObservableCollection.Move shifts the items between the two positions; for example,
        // moving from 0 to 2 in A,B,C gives B,C,A.
        Workspaces.Move(from, to);

        // Write workspaces.json again in the new order: saveKeys()
        // is read after the move, so every workspace gets its new
        // index.
        SaveWorkspaces();
        return true;
    }

    public bool RemoveWorkspace(Workspace workspace)
    {
        // The main workspace can never be removed, and a workspace not in the list is ignored.
        if (workspace.IsMain || !Workspaces.Contains(workspace))
            return false;

        // Its files are deleted before it leaves the list and the list is saved.
        ClearFiles(workspace.saveKeys());
        Workspaces.Remove(workspace);
        SaveWorkspaces();
        // When the removed workspace was active, or no workspace was active, the main workspace
        // becomes active.
        if (ActiveWorkspace == null || ActiveWorkspace == workspace)
            ActiveWorkspace = MainWorkspace;
        return true;
    }

    // Writes the workspaces now and clears any pending mark.
    public void SaveWorkspaces()
    {
        // The flag drops before the write starts.
        dirty = false;
        WriteWorkspaces();
    }

    // UI edits (field text, hosts, toggles) save through here:
    // marked in memory at once, written by SaveIfDirty.
    // Moves/add/remove still use SaveWorkspaces (immediate).
    public void MarkDirty()
    {
        dirty = true;
    }

    public void SaveIfDirty()
    {
        if (dirty)
            SaveWorkspaces();
    }

    public void SaveServers()
    {
        string servers = Files.Servers;
        string folder = Path.GetDirectoryName(servers)!;
        // The array snapshot is taken on the calling thread for the background backup task; the
        // main file below is serialized from Servers directly.
        ServerEntry[] groups = [.. Servers];

        // The backup starts on a background task that is not awaited, so it may finish after the
        // main write below.
        SaveServerBackup(folder, groups);
        using (WriteFences.LockOurWriteAccess())
        {
            File.WriteAllText(servers,
                JsonSerializer.Serialize(Servers, Files.JsonOptions));
        }
    }

    private static void SaveServerBackup(string folder, ServerEntry[] groups)
    {
        _ = Task.Run(() =>
        {
            // The backup is skipped when RegularFiles.Exists(folder) is false and there are no
            // servers to copy.
            if (!RegularFiles.Exists(folder) && groups.Length == 0)
                return;

            // The folder name is "backup_" plus LocalStamp.At of the current time, so writes that
            // get the same stamp share one folder.
            string backup = Path.Combine(folder,
                "backup_" + LocalStamp.At(DateTime.Now));

            using (WriteFences.LockOurWriteAccess())
            {
                Directory.CreateDirectory(backup);
                File.WriteAllText(Path.Combine(backup, "servers.json"),
                    JsonSerializer.Serialize(groups, Files.JsonOptions));
            }

            // Pruning runs after the copy, on the same background task.
            BackupStore.PruneByAge(folder);
        });
    }

    public void SaveSettings()
    {
        // The settings object is written to Files.PrivateSettings, while the backup task works on
        // Files.Settings.
        string privateSettings = Files.PrivateSettings;
        string folder = Path.GetDirectoryName(privateSettings)!;

        string settings = Files.Settings;
        SaveSettingsBackup(folder, settings);

        using (WriteFences.LockOurWriteAccess())
        {
            File.WriteAllText(privateSettings,
                JsonSerializer.Serialize(Settings, Files.JsonOptions));
        }
    }

    public void SaveAll()
    {
        // Servers first, then workspaces, then settings. Each write is immediate, and
        // SaveWorkspaces also clears the dirty flag.
        SaveServers();
        SaveWorkspaces();
        SaveSettings();
    }

    private static void SaveSettingsBackup(string folder, string settings)
    {
        _ = Task.Run(() =>
        {
            // Nothing is backed up when that file is absent.
            if (!RegularFiles.Exists(settings))
                return;

            string backup = Path.Combine(folder,
                "backup_" + LocalStamp.At(DateTime.Now));

            using (WriteFences.LockOurWriteAccess())
            {
                Directory.CreateDirectory(backup);
                // Any earlier settings.json in this backup folder is deleted first, because
                // File.Move throws when the target exists. The file is then moved into the folder,
                // not copied.
                File.Delete(Path.Combine(backup, "settings.json"));
                File.Move(settings, Path.Combine(backup, "settings.json"));
            }

            BackupStore.PruneByAge(folder);
        });
    }

    private void WriteWorkspaces()
    {
        // LabelFile.saveAsync receives the list before the snapshot below is built.
        LabelFile.saveAsync(Workspaces);

        string current = Files.Workspaces;
        Encoding encoding = Encoding.UTF8;

        ObservableCollection<WorkspaceStateRecord> records = [];
        for (int groupIndex = 0, count = Workspaces.Count; groupIndex < count; groupIndex++)
        {
            Workspace? workspace = Workspaces[groupIndex];
            // A child workspace counts as diverged when sameHostsAsMain returns false; the main
            // workspace never does.
            bool diverged = !workspace.IsMain && !workspace.sameHostsAsMain();

            WorkspaceStateRecord record = new()
            {
                Title = workspace.Title,
                IsMain = workspace.IsMain,
                HostRename = workspace.HostMode == HostMode.Rename,
                DivergedFromMain = diverged,
                ArrayFile = workspace.saveKeys(),
                ImportFile = workspace.importKeys(),
                Selected = workspace == ActiveWorkspace,
            };

            // ArrayFile.Index is set to the list position, and LoadWorkspaces sorts by it to
            // restore the order.
            record.ArrayFile.Index = groupIndex;
            records.Add(record);
        }

        // The records are serialized to UTF-8 bytes before the write scope is taken.
        byte[] snapshotBytes = encoding.GetBytes(JsonSerializer.Serialize(records, Files.JsonOptions));
        using (WriteFences.LockOurWriteAccess())
        {
            File.WriteAllBytes(current, snapshotBytes);
        }

        string backup = Path.Combine(Path.GetDirectoryName(current)!, "backup_" + LocalStamp.At(DateTime.Now));
        string backupName = Path.Combine(backup, Path.GetFileName(current));

        // The backup copy is made after the new file is written, and only when this stamp's folder
        // has no copy yet, so the first write under a stamp is the one kept.
        using (WriteFences.LockOurWriteAccess())
        {
            if (!Directory.Exists(backup))
                Directory.CreateDirectory(backup);

            if (File.Exists(current) && !File.Exists(backupName))
                File.Copy(current, backupName);
        }

        // Backups next to workspaces.json are pruned after each write.
        BackupStore.PruneByAge(Path.GetDirectoryName(current)!);

        // No per-workspace array/import file writes here, on purpose:
        // every workspace already writes its own files from its own
        // code. Writing them here too could put back files that a
        // removal's ClearFiles() had already deleted.
    }

    private void LoadWorkspaces()
    {
        string current = Files.Workspaces;

        // The list is cleared first, so a reload replaces it.
        Workspaces.Clear();

        if (File.Exists(current))
        {
            try
            {
                WorkspaceStateRecord[]? records =
                    JsonSerializer.Deserialize<WorkspaceStateRecord[]>(
                        File.ReadAllText(current), Files.JsonOptions);

                if (records is { Length: > 0 })
                {
                    // Records are ordered by their saved index through ToolSnapshot.OrderValue,
                    // with int.MaxValue as its second argument, before any workspace is built.
                    records = [.. records.OrderBy(record => ToolSnapshot.OrderValue(
                        record.ArrayFile.Index, int.MaxValue))];
                    for (int groupIndex = 0, n = records.Length; groupIndex < n; groupIndex++)
                    {
                        WorkspaceStateRecord record = records[groupIndex];

                        // Only the title, flags, host mode and active mark come from the record.
                        // HostRename false maps to HostMode.Ip.
                        Workspace workspace = new()
                        {
                            Title = record.Title,
                            IsMain = record.IsMain,
                            HostMode = record.HostRename ? HostMode.Rename : HostMode.Ip,
                            DivergedFromMain = record.DivergedFromMain,
                            IsActive = record.Selected,
                        };

                        Workspaces.Add(workspace);
                    }
                }
            }
            catch (Exception exception)
            {
                // A failed read is logged, and the fallback below applies if no workspace was
                // added.
                AppLog.Error($"Could not read workspaces: {exception.Message}");
            }
        }

        // With no file, no records, or a failure before any add, a single main workspace is
        // created and marked active.
        if (Workspaces.Count == 0)
            Workspaces.Add(new Workspace
            {
                Title = Text.String("Workspace Main", "Main"),
                IsMain = true,
                IsActive = true,
            });

        // The first workspace marked active wins, and with none marked, the first one does.
        // Assigning it raises ActiveWorkspaceChanged when it differs.
        ActiveWorkspace = Workspaces.FirstOrDefault(workspace => workspace.IsActive)
            ?? Workspaces[0];

        foreach (Workspace w in Workspaces)
        {
            // Each workspace loads its assets and then its log.
            w.LoadAssets();
            // Per-workspace log: a cap, the default date and time
            // format, and dd.MM.yyyy → DateTime.
            ImportFile.load(
                w.importKeys(),
                w.Logs,
                200,
                string.Empty,
                "g",
                true);
        }
    }

    // Deletes every file that belongs to a removed workspace.
    private void ClearFiles(ToolSnapshot target)
    {
        // Up to Files.MaxDynamicColumns field files are tried, each with its .json and .tmp
        // siblings, whether or not they exist.
        for (int index = 0, count = Files.MaxDynamicColumns; index < count; index++)
        {
            string fieldFile = target.FieldName(index);
            DeleteFile(fieldFile);
            DeleteFile(Path.ChangeExtension(fieldFile, ".json"));
            DeleteFile(Path.ChangeExtension(fieldFile, ".tmp"));
        }

        DeleteFile(Path.ChangeExtension(target.FormFile, ".txt"));
        DeleteFile(Path.ChangeExtension(target.FormFile, ".json"));

        // Each check file is removed by its name plus ".json".
        for (int index = 0, count = target.CheckFiles.Length; index < count; index++)
        {
            DeleteFile(target.CheckFiles[index] + ".json");
        }

        for (int index = 0, count = Files.MaxDynamicColumns; index < count; index++)
        {
            DeleteFile(target.ImportFieldName(index));
            DeleteFile(target.ImportFieldName(index) + ".tmp");
        }

        DeleteFile(target.ImportFormFile + ".txt");
        DeleteFile(target.ImportFormFile);
        DeleteFile(target.ImportFormFile + ".tmp");

        // The operation file and its .tmp sibling are the last to go.
        DeleteFile(target.OperationFile);
        DeleteFile(target.OperationFile + ".tmp");
    }

    private static void DeleteFile(string path)
    {
        // Missing paths are skipped, so ClearFiles can list every possible name.
        if (File.Exists(path))
            File.Delete(path);
    }

    private static void ReadLog(string path)
    {
        if (!File.Exists(path))
            return;

        foreach (string raw in File.ReadLines(path))
        {
            // A leading '\r' is trimmed, and blank lines are skipped.
            string line = raw.TrimStart('\r');
            if (line.Length == 0)
                continue;

            // The first character of each line is dropped before splitting on tabs. Lines with
            // fewer than three columns are skipped.
            string[] cols = Utilities.SplitTabs(line[1..]);
            if (cols.Length < 3)
                continue;

            // Only the first character of column 0 is parsed as a LogLevel, and a line that fails
            // this is skipped.
            if (!Enum.TryParse(cols[0][..1], out LogLevel level))
                continue;

            // Column 1 must parse as a date in the current culture, or the line is skipped.
            if (!DateTime.TryParse(cols[1], System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime when))
                continue;

            // Column 2 becomes the text and a non-empty column 3 becomes the scope. Columns level,
            // time, "done", "web1" give an entry shown as "[web1] done".
            AppLog.Write(level, cols[2].Length == 0 ? string.Empty : cols[2],
                cols.Length > 3 && cols[3].Length > 0 ? cols[3] : null);
        }
    }
}
