/*
 * Models one line of an install progress list for WPF data binding. The display properties (glyph,
 * brush, font weight, opacity) are all computed from State, so the State setter raises change
 * notifications for each of them, and bound views refresh together.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

namespace MultiServerSync.Launcher;

public sealed class InstallStep : INotifyPropertyChanged
{
    private StepState _state;

    public InstallStep(string text)
    {
        Text = text;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Text { get; }

    public StepState State
    {
        get => _state;
        set
        {
            // Assigning the current state again raises nothing.
            if (_state == value)
            {
                return;
            }

            _state = value;
            // With no argument, CallerMemberName fills in "State".
            Raise();
            Raise(nameof(Glyph));
            Raise(nameof(GlyphBrush));
            Raise(nameof(Weight));
            Raise(nameof(Opacity));
        }
    }

    /// <summary>
    /// The default arm covers Waiting and any other state value.
    /// </summary>
    public string Glyph => State switch
    {
        StepState.Running => "➜",
        StepState.Done => "✓",
        StepState.Failed => "✗",
        _ => "○"
    };

    /// <summary>
    /// Looked up from application resources on every read; a missing key yields null.
    /// </summary>
    public Brush? GlyphBrush => Application.Current.TryFindResource(State switch
    {
        StepState.Done => "SystemFillColorSuccessBrush",
        StepState.Failed => "SystemFillColorCriticalBrush",
        StepState.Running => "AccentTextFillColorPrimaryBrush",
        _ => "TextFillColorTertiaryBrush"
    }) as Brush;

    public FontWeight Weight => State == StepState.Running ? FontWeights.SemiBold : FontWeights.Normal;

    /// <summary>
    /// Only Waiting steps are dimmed.
    /// </summary>
    public double Opacity => State == StepState.Waiting ? 0.6 : 1;

    private void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
