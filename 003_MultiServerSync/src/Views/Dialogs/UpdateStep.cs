using System.Windows;
using System.Windows.Media;
using MultiServerSync.Core;

namespace MultiServerSync.Views.Dialogs;

/// <summary>One row of the update hand-over: a label with an ordered state so XAML triggers fire.</summary>
public sealed class UpdateStep : ObservableObject
{
    public UpdateStep(string text) => Text = text;

    public string Text { get; }

    public StepState State
    {
        get => field;
        set
        {
            // The derived display properties are raised only when the state really changes, so the
            // XAML triggers re-evaluate together.
            if (SetProperty(ref field, value))
            {
                Raise(nameof(Glyph));
                Raise(nameof(GlyphBrush));
                Raise(nameof(Weight));
                Raise(nameof(Opacity));
            }
        }
    } = StepState.Pending;

    public string Glyph => State switch
    {
        StepState.Pending => "",
        StepState.Busy    => "",
        StepState.Ok      => "",
        StepState.Fail    => "",
        _                  => ""
    };

    public Brush GlyphBrush => State switch
    {
        StepState.Busy => (Application.Current.TryFindResource("Accent") as Brush) ?? Brushes.Gray,
        StepState.Ok   => Brushes.Green,
        StepState.Fail => Brushes.Red,
        _               => Brushes.Transparent
    };

    public FontWeight Weight => State == StepState.Busy ? FontWeights.SemiBold : FontWeights.Normal;

    public double Opacity => State == StepState.Pending ? 0.55 : 1.0;
}
