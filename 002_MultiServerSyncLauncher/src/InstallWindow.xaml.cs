/*
 * Shows installer progress as a list of steps whose state drives each step's icon, colour, weight
 * and opacity. Step advances the list, Progress updates the status text and bar, and Fail marks
 * the running step failed and lets the window be closed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;

namespace MultiServerSync.Launcher;

public enum StepState { Waiting, Running, Done, Failed }

public sealed class InstallStep : INotifyPropertyChanged
{
    public string Text { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private StepState _state;
    public StepState State
    {
        get => _state;
        // Raising the event with a null property name reports every property as changed, so Glyph,
        // GlyphBrush, Weight and Opacity refresh along with State.
        set { _state = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); }
    }
    public string Glyph => State switch
    {
        StepState.Done => "\uE73E",                                                      // checkmark
        StepState.Failed => "\uE711",                                                    // ×
        StepState.Running => "\uEA3A",                                                   // sync (spins)
        _ => "\uE915",                                                                   // hollow circle
    };
    public Brush GlyphBrush => State switch
    {
        StepState.Done => CloudUiTheme.AccentOnLightBrush(),
        StepState.Failed => TryBrush("SystemFillColorCriticalBrush"),
        _ => (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"],
    };
    public FontWeight Weight => State == StepState.Running ? FontWeights.SemiBold : FontWeights.Normal;
    public double Opacity => State == StepState.Waiting ? 0.5 : 1.0;

    /// <summary>
    /// Falls back to a fixed colour when the resource is missing, is not a Brush, or the lookup
    /// throws.
    /// </summary>
    private static Brush TryBrush(string key)
    {
        try { if (Application.Current.Resources[key] is Brush brush) return brush; }
        catch { }
        return new SolidColorBrush(Color.FromRgb(196, 43, 43));
    }
}

public partial class InstallWindow : FluentWindow
{
    public bool Succeeded => _succeeded;
    private bool _succeeded;

    /// <summary>
    /// With four steps, Step(2) marks steps 0 and 1 Done and step 2 Running, and leaves step 3 as
    /// it was.
    /// </summary>
    public void Step(int index, string? status = null)
    {
        for (int i = 0; i < Steps.Count; i++)
            if (i < index) Steps[i].State = StepState.Done;
            else if (i == index) Steps[i].State = StepState.Running;
        if (status is not null) Progress(status);
    }

    public void Progress(string status, double? percent = null)
    {
        Ticker.Text = status;
        // A null percent leaves the bar unchanged, and other values are clamped: 120 gives 100 and
        // -5 gives 0.
        if (percent is { } p) Bar.Value = Math.Max(0, Math.Min(100, p));
    }

    public void Fail(string reason)
    {
        // Only the first Running step is marked Failed.
        foreach (var s in Steps) if (s.State == StepState.Running) { s.State = StepState.Failed; break; }
        Ticker.Text = reason;
        CloseButton.Content = "Close";
        CloseButton.IsEnabled = true;
    }
}
