namespace MultiServerSync.Services;

/// Состояние вкладки рабочей области для точки-индикатора.
public enum WorkspaceStatus
{
    /// <summary>
    /// None is the default, meaning no result to show.
    /// </summary>
    None,
    Running,
    Success,
    Partial,
    Failed,
}
