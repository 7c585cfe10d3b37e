namespace MultiServerSync.Services;

/// Вкладки главного окна.
public enum AppSection
{
    /// <summary>
    /// The order of members sets their numeric values.
    /// </summary>
    Servers,
    Command,
    Files,
    Settings,
}
