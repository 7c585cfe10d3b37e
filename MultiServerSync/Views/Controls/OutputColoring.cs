using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MultiServerSync.Views.Controls;

/// <summary>
/// Раскраска вывода для <c>RichTextBox</c>: цвет и жирность задаются по маркеру в <b>начале</b>
/// строки, формат команды знать не нужно.
///
/// <para>Вывод пишется в один <see cref="Paragraph"/>: каждая строка — свой <c>Run</c> и
/// <c>LineBreak</c>. Если новый текст продолжает уже показанный, добавляется только хвост; иначе
/// документ собирается заново. Без выделения окно прокручивается к концу.</para></summary>
public static class OutputColoring
{
    /// <summary>Текст вывода, который показывает <c>RichTextBox</c>.</summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(OutputColoring),
            new PropertyMetadata(string.Empty, OnTextChanged));

    /// <summary>Текст, уже выведенный в документ.</summary>
    private static readonly DependencyProperty ShownProperty =
        DependencyProperty.RegisterAttached("Shown", typeof(string), typeof(OutputColoring),
            new PropertyMetadata(string.Empty));

    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);

    private static readonly SolidColorBrush Sent  = Freeze(Color.FromRgb(45, 176, 85));
    private static readonly SolidColorBrush Error = Freeze(Color.FromRgb(232, 92, 92));

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RichTextBox box) return;
        // A null value, for example when no grid row is selected, becomes empty text, so the box
        // is cleared.
        var text = e.NewValue as string ?? string.Empty;
        var shown = (string)box.GetValue(ShownProperty);
        var paragraph = box.Document.Blocks.FirstBlock as Paragraph;
        // Appends only when the new text extends the shown text and the shown text ended with
        // '\n'. A trailing partial line was already drawn with its own LineBreak, so any other
        // change rebuilds the document. Example: shown "a\nb" followed by "a\nbc\n" is rebuilt.
        var resume = paragraph is not null && shown.Length > 0
                  && text.Length >= shown.Length
                  && shown.EndsWith('\n')
                  && text.StartsWith(shown, StringComparison.Ordinal);
        if (!resume)
        {
            paragraph = new Paragraph { Margin = new Thickness(0) };
            // The new document takes the box's font explicitly, so rebuilt output keeps the face
            // set on the box.
            box.Document = new FlowDocument(paragraph)
            {
                PagePadding = new Thickness(0),
                FontFamily  = box.FontFamily,
                FontSize    = box.FontSize,
            };
            shown = string.Empty; // старый Shown относился к прежнему документу
        }
        // Only the part past the shown text is added; after a rebuild, shown is empty and all of
        // it is added.
        AddLines(paragraph, text[shown.Length..]);
        box.SetValue(ShownProperty, text);

        // Окно прокручивается к концу, как консоль; при выделении прокрутка не трогается.
        if (box.Selection.IsEmpty)
            box.ScrollToEnd();
    }

    /// <summary>По одному <c>Run</c> на строку и завершающий <c>LineBreak</c>.</summary>
    private static void AddLines(Paragraph paragraph, string chunk)
    {
        if (chunk.Length == 0) return;
        // Only "\r\n" is normalised; a lone '\r' stays inside the Run.
        var lines = chunk.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var eol = chunk.EndsWith('\n');
        // Split leaves an empty last item after a trailing '\n'. "a\nb\n" gives ["a","b",""], so 2
        // lines are drawn. "a\nb" also draws 2, the last one incomplete.
        var count = eol ? lines.Length - 1 : lines.Length; // пустая строка после '\n' не строка
        for (var i = 0; i < count; i++)
        {
            paragraph.Inlines.Add(Paint(new Run(lines[i]), lines[i]));
            paragraph.Inlines.Add(new LineBreak());
        }
    }

    /// <summary>Красится только по маркеру в начале строки; строка без маркера остаётся как есть.</summary>
    private static Run Paint(Run run, string line)
    {
        // The first matching marker wins; a line gets at most one style.
        if (line.StartsWith("→ ", StringComparison.Ordinal))
        {
            run.Foreground = Sent;
            run.FontWeight = FontWeights.SemiBold;
        }
        else if (line.StartsWith("── ", StringComparison.Ordinal))
        {
            run.FontWeight = FontWeights.SemiBold;
        }
        else if (line.StartsWith("пропуск (", StringComparison.Ordinal))
        {
            // A resource reference follows theme changes, unlike the fixed Sent and Error brushes.
            run.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorTertiaryBrush");
        }
        else if (line.StartsWith("замена (", StringComparison.Ordinal))
        {
            run.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
        }
        else if (line.StartsWith("ОШИБКА", StringComparison.Ordinal)
              || line.StartsWith("РАСХОЖДЕНИЕ", StringComparison.Ordinal)
              || line.StartsWith("НЕ СВЕРЕНО", StringComparison.Ordinal))
        {
            run.Foreground = Error;
        }

        return run;
    }

    /// <summary>Общая замороженная кисть.</summary>
    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush can be shared by every Run and used from any thread.
        brush.Freeze();
        return brush;
    }
}
