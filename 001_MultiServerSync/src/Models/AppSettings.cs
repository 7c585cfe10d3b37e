/*
 * Holds persisted user preferences, window and panel sizes, histories and saved command snippets
 * as one settable object. PushHistory keeps a history list most-recent-first and free of
 * duplicates. CommandSnippet supplies a one-line preview for lists.
 */
using MultiServerSync.Core;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace MultiServerSync.Models;

public sealed class AppSettings
{
    public string Theme { get; set; }
    public int MaxParallel { get; set; }
    public int ConnectTimeoutSeconds { get; set; }
    public int CommandTimeoutSeconds { get; set; }
    public bool OverwriteFiles { get; set; }
    public bool PreserveTimestamps { get; set; }
    public bool VerifyChecksums { get; set; }
    public List<SavedTransferItem> CopyList { get; set; }
    public string LastRemotePath { get; set; }
    public ObservableCollection<string> RemotePathHistory { get; set; }
    public ObservableCollection<string> CommandHistory { get; set; }
    public ObservableCollection<CommandSnippet> CommandBook { get; set; }
    public string BrowseServerId { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public double BoardWidth { get; set; }
    public double BoardHeight { get; set; }
    public double LogPanelHeight { get; set; }
    public bool LogPanelVisible { get; set; }
    public bool KeepOutputLog { get; set; }
    public Dictionary<string, string> GridSort { get; set; }
    public double OutputWidth { get; set; }
    public double OutputHeight { get; set; }

    /// <summary>
    /// Moves value to the front, removes any earlier case-sensitive copies and trims the tail to
    /// limit. Blank values and a null list are ignored. Example: pushing b into [a, b, c] with
    /// limit 2 gives [a, c], then [b, a, c], then [b, a].
    /// </summary>
    public void PushHistory(ObservableCollection<string> list, string value, int limit = 25)
    {
        if (string.IsNullOrWhiteSpace(value) || list is null) return;
        // Walks backwards so that RemoveAt does not shift items not yet visited.
        for (int i = list.Count - 1; i >= 0; i--)
            if (string.Equals(list[i], value, StringComparison.Ordinal)) list.RemoveAt(i);
        list.Insert(0, value);
        while (list.Count > limit) list.RemoveAt(list.Count - 1);
    }
}

public sealed class CommandSnippet : ObservableObject
{
    public string Comment { get; set; }
    public string Command { get; set; }
    public string Preview => string.IsNullOrWhiteSpace(Comment) ? ShortLineConverter.Shorten(Command) : Comment;
}
