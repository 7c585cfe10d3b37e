using System.Collections.ObjectModel;
using System.Text;
using System.Windows;

namespace MultiServerSync.Services;

/// <summary>
/// The app's own event log — what the Log tab shows and the per-server action
/// dot summarises. Appends are marshalled to the UI thread, so they are safe from anywhere.
/// </summary>
public static class AppLog
{
    public static ObservableCollection<LogEntry> Entries { get; } = [];

    /// <summary>Fires for every event, so dots update as things happen.</summary>
    public static event Action<LogEntry>? Written;

    public static void Info(string text, string? scope = null) => Write(LogLevel.Info, text, scope);
    public static void Success(string text, string? scope = null) => Write(LogLevel.Success, text, scope);
    public static void Warn(string text, string? scope = null) => Write(LogLevel.Warning, text, scope);
    public static void Error(string text, string? scope = null) => Write(LogLevel.Error, text, scope);

    public static void Write(LogLevel level, string text, string? scope = null)
    {
        var entry = new LogEntry { Time = DateTime.Now, Level = level, Text = text, Scope = scope };
        // Called off the UI thread, the entry is added synchronously on the Dispatcher because the
        // ObservableCollection is bound to the UI.
        if (Application.Current?.Dispatcher is { } d && !d.CheckAccess())
        {
            d.Invoke(() => Add(entry));
            return;
        }
        Add(entry);
    }

    private static void Add(LogEntry entry)
    {
        Entries.Add(entry);
        // Bounded, so a long-running app can't grow the log without limit.
        if (Entries.Count > 1000) Entries.RemoveAt(0);
        Written?.Invoke(entry);
    }

    public static void Clear() => Entries.Clear();

    public static string ExportText()
    {
        var sb = new StringBuilder();
        // The level name is padded to 7 characters ("WARNING"), so the text column lines up.
        foreach (var e in Entries) sb.AppendLine($"{e.TimeText}  {e.Level.ToString().ToUpperInvariant(),-7}  {e.Line}");
        return sb.ToString();
    }
}
