using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MultiServerSync.Views.Controls;

/// <summary>
/// Colors output text line by line through an attached Text property: level words, counts and
/// number tokens each get their own brush.
/// </summary>
public static class OutputColoring
{
    // Standard print statuses, colored the way a box prints
    // them. Success and warn stand out; errors are missing
    // files and cannot-find problems. Same list as the
    // terminal, so a status reads the same in both.
    private static readonly string[] Success =
    [
        "copied", "made", "done", "ready", "updated",
    ];
    private static readonly string[] Warn =
    [
        "skipped", "ignored", "no change", "left as-is",
        "cancelled", "partly done",
    ];

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text",
            typeof(string),
            typeof(OutputColoring),
            new PropertyMetadata(string.Empty, OnTextChanged));

    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);

    /// <summary>
    /// Rebuilds every run on each change; anything that is not a TextBlock, or a null value, is
    /// ignored.
    /// </summary>
    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock block || e.NewValue is not string text)
            return;

        block.Inlines.Clear();

        SolidColorBrush def = (SolidColorBrush)
            Application.Current.Resources[
                "TextFillColorPrimaryBrush"];
        SolidColorBrush ok = (SolidColorBrush)
            Application.Current.Resources[
                "SystemFillColorSuccessBrush"];
        SolidColorBrush warn = (SolidColorBrush)
            Application.Current.Resources[
                "SystemFillColorCautionBrush"];
        SolidColorBrush err = (SolidColorBrush)
            Application.Current.Resources[
                "SystemFillColorCriticalBrush"];
        // Number tokens get an accent only in the Color style; otherwise they use the placeholder
        // brush.
        Brush hash = AppState.Current.Settings.Accent == AccentStyle.Color
            ? Files.OrangeBrush()
            : Utilities.Placeholder;

        // Print/log lines are a "label: value" pair. The label is
        // colored by its level (same as the status word) and the
        // value right after it stays the normal text color, so the
        // whole line is tinted by level. A pair may be preceded by
        // an indent (and a scope prefix), both plain text.
        Regex pair = new(@"^(\s*(?:\[[^\]]+\]\s*)?)([\w'-]+([ -][\w'-]+)*):(\s|$)");

        // Color a level word: success, warn or error.
        Brush brushFor(string word)
        {
            string value = word.ToLowerInvariant();
            // The error check runs first, so a word that is both an error and a listed status
            // colors as an error.
            if (err != null && Files.IsMistake(ref value))
                return err;

            if (ok != null && Success.Any(x => x == value))
                return ok;

            // A word in no list keeps the default text color.
            return warn != null && Warn.Any(x => x == value)
                ? warn : def;
        }

        void append(string t, Brush b)
        {
            block.Inlines.Add(new Run(t)
            {
                Foreground = b ?? def,
            });
        }

        // Colors just the count after each summary word, for example "copied 12" gives red to
        // nothing and green to "12"; "missing" and "cannot-find" counts are red, "skipped" and "cancelled" amber.
        void appendSummaries(string value)
        {
            int position = 0;
            foreach (Match match in Regex.Matches(value,
                @"\b(missing|cannot-find|copied|made|done|skipped|cancelled|ready|updated)\s+(\d+)"))
            {
                if (match.Index > position)
                    append(value.Substring(position, match.Index - position), def);

                Brush brush = match.Groups[1].Value is "missing" or "cannot-find"
                    ? err
                    : match.Groups[1].Value is "cancelled" or "skipped"
                        ? warn
                        : ok;

                append($"{match.Groups[1].Value} ", def);
                append(match.Groups[2].Value, brush);
                position = match.Index + match.Length;
            }

            if (position < value.Length)
                append(value[position..], def);
        }

        void appendPlain(string value)
        {
            // Number tokens → hashtag color.
            int position = 0;
            foreach (Match match in Utilities.NumberToken.Matches(value))
            {
                if (match.Index > position)
                    append(value.Substring(position, match.Index - position), def);

                append(match.Value, hash);
                position = match.Index + match.Length;
            }

            if (position < value.Length)
                append(value[position..], def);
        }

        void appendSegment(string value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            // Label: value pair — keep the label's level color,
            // values in normal, and still color number tokens.
            Match match = pair.Match(value);
            // The label: value form is tried first, so a summary word inside a label is colored by
            // level, not as a count.
            if (match.Success)
            {
                append(match.Groups[1].Value, def);
                append(match.Groups[2].Value, brushFor(match.Groups[2].Value));
                append(": ", def);
                appendPlain(value[(match.Index + match.Length)..]);
                return;
            }

            // These headings match summary words inside them, so they are kept whole in the
            // default color.
            if (value is "Copy-back summary:" or "Final counters for this preparation:" or "Directories:")
            {
                append(value, def);
                return;
            }

            if (value.StartsWith("  missing ", StringComparison.Ordinal))
            {
                append("  ", def);
                append("missing", err);
                // Skips the nine characters of "  missing" and leaves the space and count to the
                // number coloring.
                appendPlain(value[9..]);
                return;
            }

            appendSummaries(value);
        }

        // Splits on '\n' only; a '\r' stays in the segment text.
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n') continue;

            appendSegment(text.Substring(start, i - start));
            append("\n", def);
            start = i + 1;
        }

        // A trailing newline adds no empty last segment.
        if (start < text.Length)
            appendSegment(text[start..]);
    }
}
