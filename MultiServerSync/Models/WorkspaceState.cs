namespace MultiServerSync.Models;

/// Состояние одной вкладки: какие серверы отмечены, куда копировать, какая команда.
public sealed class WorkspaceState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Title { get; set; } = "Вкладка";

    /// Главная вкладка.
    public bool IsMain { get; set; }

    public List<string> SelectedServerIds { get; set; } = new();

    public List<SavedTransferItem> CopyList { get; set; } = new();

    public string RemotePath { get; set; } = "/";

    public bool OverwriteFiles { get; set; } = true;

    public bool PreserveTimestamps { get; set; } = true;

    public string CommandText { get; set; } = string.Empty;

    /// Серверы вкладки «Команда» - отдельный от выгрузки список.
    public List<string>? CommandServerIds { get; set; }

    public bool VerifyChecksums { get; set; }

    public bool MatchByDate { get; set; }

    public bool MatchByHash { get; set; }

    /// Прежнее имя флага: при чтении включает MatchByDate.
    public bool OnlyNewer { set { if (value) MatchByDate = true; } }

    public bool UseSudo { get; set; }
}

public sealed class WorkspacesFile
{
    public string ActiveId { get; set; } = string.Empty;

    public List<WorkspaceState> Workspaces { get; set; } = new();
}
