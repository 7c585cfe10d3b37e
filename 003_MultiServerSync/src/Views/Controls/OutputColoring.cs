using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace MultiServerSync.Views.Controls;

/// <summary>
/// Attached property <c>s:OutputColoring.Text</c> for the output <c>TextBlock</c>: colours
/// ERROR red and OK green and re-colours when the app swaps light/dark.
/// </summary>
public static class OutputColoring
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(OutputColoring),
            new PropertyMetadata(null, OnChanged));

    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlock targets are coloured; on any other element the value is ignored.
        if (d is not TextBlock tb) return;
        if (e.NewValue is string s)
        {
            Render(tb, s);
            // Removing before adding keeps a single theme handler per TextBlock however often Text
            // changes.
            ApplicationThemeManager.Changed -= tb.TryOnThemeChange;
            ApplicationThemeManager.Changed += tb.TryOnThemeChange;
            // Drops the theme handler when the block is unloaded, so the static event stops holding
            // this TextBlock, and takes it up again (re-rendered) when the block is loaded again.
            tb.Unloaded -= OnUnloaded;
            tb.Unloaded += OnUnloaded;
            tb.Loaded -= OnLoaded;
            tb.Loaded += OnLoaded;
        }
        else
        {
            // A null or non-string value stops theme re-colouring for this block.
            ApplicationThemeManager.Changed -= tb.TryOnThemeChange;
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
        => ApplicationThemeManager.Changed -= ((TextBlock)sender).TryOnThemeChange;

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var tb = (TextBlock)sender;
        if (tb.GetValue(TextProperty) is not string) return;
        ApplicationThemeManager.Changed -= tb.TryOnThemeChange;
        ApplicationThemeManager.Changed += tb.TryOnThemeChange;
        tb.TryOnThemeChange(default, default);
    }

    private static void TryOnThemeChange(this TextBlock tb, ApplicationTheme _, Color __)
    {
        if (tb.GetValue(TextProperty) is string s) Render(tb, s);
    }

    private static void Render(TextBlock tb, string text)
    {
        // Brushes are rebuilt on every render so they follow the theme current at that moment.
        var green = new SolidColorBrush(ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Light
            ? Color.FromRgb(0x16, 0x7A, 0x30)
            : Color.FromRgb(0x72, 0xD0, 0x72));
        var red = new SolidColorBrush(ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Light
            ? Color.FromRgb(0xC5, 0x1A, 0x1A)
            : Color.FromRgb(0xFF, 0x77, 0x77));
        var gray = new SolidColorBrush(ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Light
            ? Color.FromRgb(0x44, 0x44, 0x44)
            : Color.FromRgb(0xC7, 0xCC, 0xD3));

        tb.Inlines.Clear();
        foreach (var line in text.Split('\n'))
        {
            var span = new Span();
            // Case-insensitive, so "error" and "ok" are matched too; only the first occurrence of
            // each is found, OK only as a word of its own.
            var i = line.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase);
            var j = Regex.Match(line, @"\bOK\b", RegexOptions.IgnoreCase) is { Success: true } word ? word.Index : -1;
            // Whichever keyword comes first wins; in "ok then ERROR", OK is coloured and ERROR is
            // not.
            var error = i >= 0 && (j < 0 || i < j);
            var ok = !error && j >= 0;
            if (!error && !ok)
            {
                span.Inlines.Add(new Run(line));
                span.Foreground = gray;
            }
            else if (error)
            {
                span.Inlines.Add(new Run(line[..i]));
                // Length 5 equals "ERROR", so the bold run is exactly the matched word in the
                // line's own casing.
                span.Inlines.Add(new Run(line.Substring(i, 5)) { Foreground = red, FontWeight = FontWeights.Bold });
                span.Inlines.Add(new Run(line[(i + 5)..]));
            }
            else
            {
                span.Inlines.Add(new Run(line[..j]));
                // Length 2 equals "OK"; words such as "token" are not matched.
                span.Inlines.Add(new Run(line.Substring(j, 2)) { Foreground = green, FontWeight = FontWeights.Bold });
                span.Inlines.Add(new Run(line[(j + 2)..]));
            }

            tb.Inlines.Add(span);
            // Each line, the last one included, is followed by a break, so the output ends with
            // one trailing break.
            tb.Inlines.Add(new LineBreak());
        }
    }
}
