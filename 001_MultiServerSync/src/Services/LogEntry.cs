/*
 * One log line with its time, level, text and optional scope. The time text and brush are computed
 * on each read from AppState.Current.Settings, so a changed time format or accent shows on the
 * next read.
 */
using System.Windows;
using System.Windows.Media;

namespace MultiServerSync.Services;

// One log entry. The time + level + text are plain data, so
// the log window can pick its own accent and time format.
public sealed class LogEntry
{
    public required DateTime Time { get; init; }
    public required LogLevel Level { get; init; }
    public required string Text { get; init; }
    public string? Scope { get; init; }

    public string TimeText => Time.ToString(
        AppState.Current.Settings.EventTimeFormat);

    /// <summary>
    /// Scope "web1" and Text "done" give "[web1] done"; a null scope adds no prefix.
    /// </summary>
    public string Line =>
        (Scope != null ? $"[{Scope}] " : "") + Text;

    /// <summary>
    /// Neutral and Monochrome ignore the level. Any other accent picks a brush by level, and Info
    /// falls back to the primary text brush.
    /// </summary>
    public Brush Brush => AppState.Current.Settings.Accent switch
    {
        AccentStyle.Neutral => (Brush)Application.Current.Resources[
            "TextFillColorPrimaryBrush"],

        AccentStyle.Monochrome => (Brush)Application.Current.Resources[
            "TextFillColorSecondaryBrush"],

        _ => Level switch
        {
            LogLevel.Success => (Brush)Application.Current.Resources[
                "SystemFillColorSuccessBrush"],

            LogLevel.Warning => (Brush)Application.Current.Resources[
                "SystemFillColorCautionBrush"],

            LogLevel.Error => (Brush)Application.Current.Resources[
                "SystemFillColorCriticalBrush"],

            _ => (Brush)Application.Current.Resources[
                 "TextFillColorPrimaryBrush"]
        },
    };
}
