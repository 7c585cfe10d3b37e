using System.Collections.ObjectModel;
using System.Text;
using System.Windows;

using MultiServerSync.Models;

namespace MultiServerSync.Services;

// The live output log. It is newest-at-the-top: a terminal,
// entries are added and never re-sorted. Capped, so a long
// batch cannot grow without bound.
public static class AppLog
{
    /// <summary>
    /// Past this count the oldest entries, at the end of the list, are dropped.
    /// </summary>
    private const int Cap = 1200;

    public static ObservableCollection<LogEntry> Entries { get; } = [];
    public static event Action<LogEntry>? Written;

    // "scope" is an optional prefix like a box name, so per-
    // server lines still make sense in one combined list.
    public static void Info(string text, string? scope = null)
        => Write(LogLevel.Info, text, scope);

    public static void Success(string text, string? scope = null)
        => Write(LogLevel.Success, text, scope);

    public static void Warn(string text, string? scope = null)
        => Write(LogLevel.Warning, text, scope);

    public static void Error(string text, string? scope = null)
        => Write(LogLevel.Error, text, scope);

    public static void Write(LogLevel level, string text, string? scope = null)
    {
        // Without a running application nothing is logged, and Written is not raised.
        if (Application.Current is not { } app)
            return;

        LogEntry entry = new()
        {
            Time = DateTime.Now,
            Level = level,
            Text = text,
            Scope = scope,
        };

        // The list is changed only on the UI thread; Invoke blocks the caller until the insert and
        // trim are done.
        app.Dispatcher.Invoke(() =>
        {
            Entries.Insert(0, entry);
            while (Entries.Count > Cap)
                Entries.RemoveAt(Entries.Count - 1);
        });

        // Raised on the caller's thread after the entry is in the list.
        Written?.Invoke(entry);
    }

    public static void Clear()
    {
        if (Application.Current is not { } app)
            return;

        app.Dispatcher.Invoke(() => Entries.Clear());
    }

    // Entries are newest-first; export in reading order.
    public static string ExportText()
    {
        if (Application.Current is not { } app)
            return string.Empty;

        StringBuilder text = new();
        app.Dispatcher.Invoke(() =>
        {
            // Reversed so the file reads oldest first.
            foreach (LogEntry entry in Entries.Reverse())
                text.AppendLine(
                    $"{entry.TimeText}  {entry.Line}");
        });

        return text.ToString();
    }
}
