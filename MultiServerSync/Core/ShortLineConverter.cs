using System.Globalization;
using System.Windows.Data;

namespace MultiServerSync.Core;

/// Сводит текст к одной строке: берётся первая непустая строка, длинная режется многоточием, при нескольких строках дописывается их число.
public sealed class ShortLineConverter : IValueConverter
{
    public int Limit { get; set; } = 160;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Shorten(value as string ?? string.Empty, Limit);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;

    /// То же, но статически - для свойств моделей.
    public static string Shorten(string text, int limit = 160)
    {
        // Blank lines and lines made only of spaces or tabs are dropped before counting, so "\n a
        // \n\n b" counts as 2 lines.
        List<string> lines = text.Split('\n').Select(l => l.Trim('\r', ' ', '\t')).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0)
        {
            return string.Empty;
        }

        // The limit counts characters of the first line only. The ellipsis is added after cutting,
        // so the result can be limit + 1 characters long.
        string first = lines[0].Length > limit ? lines[0][..limit] + "…" : lines[0];
        return lines.Count == 1 ? first : first + $" … (строк: {lines.Count})";
    }
}
