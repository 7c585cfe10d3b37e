using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using MultiServerSync.Core;

namespace MultiServerSync.Services;

/// <summary>
/// One entry of the common operation log.
/// </summary>
public sealed class LogEntry
{
    public required DateTime Time { get; init; }
    public required LogLevel Level { get; init; }
    public required string Text { get; init; }

    /// <summary>Which operation the entry belongs to.</summary>
    public string? Scope { get; init; }

    public string TimeText => Time.ToString("HH:mm:ss");

    public string Line => Scope is null ? Text : $"[{Scope}] {Text}";

    public Brush Brush => Level switch
    {
        LogLevel.Success => Brushes.MediumSeaGreen,
        LogLevel.Warning => Brushes.Goldenrod,
        LogLevel.Error   => Brushes.IndianRed,
        _                => Brushes.Gainsboro,
    };
}

/// <summary>
/// Common application log shown in the log panel. Thread-safe: the UI collection is
/// modified only on the UI thread. Every entry is also appended to the daily log file
/// (UTF-8), so operation history survives a restart.
/// </summary>
public static class AppLog
{
    private const int MaxEntriesInUi = 5000;

    /// <summary>Entries shown in the UI, newest first, at most <see cref="MaxEntriesInUi"/>.</summary>
    public static ObservableCollection<LogEntry> Entries { get; } = new ObservableCollection<LogEntry>();

    /// <summary>Raised on the UI thread for every entry added to <see cref="Entries"/>.</summary>
    public static event Action<LogEntry>? Written;

    public static void Info(string text, string? scope = null)   => Write(LogLevel.Info, text, scope);
    public static void Success(string text, string? scope = null) => Write(LogLevel.Success, text, scope);
    public static void Warn(string text, string? scope = null)   => Write(LogLevel.Warning, text, scope);
    public static void Error(string text, string? scope = null)  => Write(LogLevel.Error, text, scope);

    public static void Write(LogLevel level, string text, string? scope = null)
    {
        var entry = new LogEntry { Time = DateTime.Now, Level = level, Text = text, Scope = scope };
        // The file is written on the calling thread before any UI dispatch, so it keeps call order
        // even when UI adds are queued.
        AppendToFile(entry);

        var dispatcher = Application.Current?.Dispatcher;
        // Without an application dispatcher, or when already on the UI thread, the entry is added
        // synchronously.
        if (dispatcher is null || dispatcher.CheckAccess())
            AddToUi(entry);
        else
            dispatcher.BeginInvoke(() => AddToUi(entry));
    }

    /// <summary>Clears only the UI list; the log file stays.</summary>
    public static void Clear() => Entries.Clear();

    /// <summary>Весь лог текстом — для копирования.</summary>
    public static string ExportText()
    {
        var sb = new StringBuilder();
        // Call on the UI thread: Entries changes there, and a change during this loop throws.
        // Output is newest first.
        foreach (var entry in Entries)
            sb.AppendLine($"{entry.Time:yyyy-MM-dd HH:mm:ss} [{entry.Level}] {entry.Line}");
        return sb.ToString();
    }

    private static void AddToUi(LogEntry entry)
    {
        // Newest first. The 5001st entry drops the oldest, the last item.
        Entries.Insert(0, entry);
        if (Entries.Count > MaxEntriesInUi)
            Entries.RemoveAt(Entries.Count - 1);
        // Raised after trimming, so handlers see the list within its limit.
        Written?.Invoke(entry);
    }

    private static readonly object FileSync = new object();

    private static void AppendToFile(LogEntry entry)
    {
        try
        {
            lock (FileSync) // operations log from different threads
            {
                // The file is chosen by the entry's own time, so entries after midnight go to the
                // next day's file.
                File.AppendAllText(AppPaths.LogFileForToday(entry.Time),
                    $"{entry.Time:yyyy-MM-dd HH:mm:ss} [{entry.Level}] {entry.Line}{Environment.NewLine}",
                    Encoding.UTF8);
            }
        }
        catch
        {
            // logging to file must never crash the operation itself
        }
    }
}
