using System.Windows.Media;

namespace MultiServerSync.Services;

/// <summary>One app event: when, how serious, the text, and which server it belongs to.</summary>
public sealed class LogEntry
{
    public required DateTime Time { get; init; }
    public required LogLevel Level { get; init; }
    public required string Text { get; init; }
    public string? Scope { get; init; }

    /// <summary>
    /// 24-hour clock, local time as recorded in Time.
    /// </summary>
    public string TimeText => Time.ToString("HH:mm:ss");
    public string Line => Scope is null ? Text : $"[{Scope}] {Text}";

    /// <summary>Colour for the Log tab — keyed off <see cref="LogLevel"/>.</summary>
    public Brush Brush => Level switch
    {
        LogLevel.Error   => Brushes.Red,
        LogLevel.Warning => new SolidColorBrush(Color.FromRgb(190, 130, 0)),
        LogLevel.Success => new SolidColorBrush(Color.FromRgb(0, 135, 0)),
        _ => Brushes.Black
    };
}
