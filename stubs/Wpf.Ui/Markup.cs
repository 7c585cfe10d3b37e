// Stand-in for WPF-UI: the resource dictionaries that App.xaml and the launcher merge.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>The brushes of a theme, under the keys the program looks up.</summary>
public class ThemesDictionary : ResourceDictionary
{
    public ThemesDictionary() => Fill();

    public ApplicationTheme Theme
    {
        get => field;
        set { field = value; Fill(); }
    }

    private void Fill()
    {
        var dark = Theme == ApplicationTheme.Dark;
        // FluentWindow takes its background and text colour from these two.
        this["ApplicationBackgroundBrush"] = Brush(dark ? 0x202020 : 0xF3F3F3);
        this["TextFillColorPrimaryBrush"] = Brush(dark ? 0xFFFFFF : 0x1B1B1B);
        this["TextFillColorSecondaryBrush"] = Brush(dark ? 0xC5C5C5 : 0x5C5C5C);
        this["TextFillColorTertiaryBrush"] = Brush(dark ? 0x9A9A9A : 0x8A8A8A);
        this["SystemFillColorSuccessBrush"] = Brush(dark ? 0x6CCB5F : 0x0F7B0F);
        this["SystemFillColorCriticalBrush"] = Brush(dark ? 0xFF99A4 : 0xC42B1C);
        this["AccentTextFillColorPrimaryBrush"] = Brush(dark ? 0x99EBFF : 0x005A9E);
        this["TextControlBackground"] = Brush(dark ? 0x2D2D2D : 0xFFFFFF);
    }

    private static SolidColorBrush Brush(int rgb)
    {
        var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        brush.Freeze();
        return brush;
    }
}

/// <summary>The controls keep plain WPF styles, so there is nothing to merge.</summary>
public class ControlsDictionary : ResourceDictionary
{
}
