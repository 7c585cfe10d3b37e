/*
 * Stores what one workspace persists: chosen servers, copy list, remote path, transfer options and
 * command text. WorkspacesFile groups all workspaces together with the active one's id.
 */
namespace MultiServerSync.Models;

public sealed class WorkspaceState
{
    public string Id { get; set; }
    public string Title { get; set; }
    public bool IsMain { get; set; }
    public List<string> SelectedServerIds { get; set; }
    public List<string> CommandServerIds { get; set; }
    public List<SavedTransferItem> CopyList { get; set; }
    public string RemotePath { get; set; }
    public bool OverwriteFiles { get; set; }
    public bool PreserveTimestamps { get; set; }
    public bool VerifyChecksums { get; set; }
    public bool MatchByDate { get; set; }
    public bool MatchByHash { get; set; }
    /// <summary>
    /// Write-only alias: assigning OnlyNewer sets MatchByDate.
    /// </summary>
    public bool OnlyNewer { set => MatchByDate = value; }
    public string CommandText { get; set; }
    public bool UseSudo { get; set; }
}

public sealed class WorkspacesFile
{
    public string ActiveId { get; set; }
    public List<WorkspaceState> Workspaces { get; set; }
}
