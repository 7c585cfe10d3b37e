// Stand-in for WPF-UI: the controls that the tool and the launcher use, each a plain WPF control with the members they set.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    None,
    Mica,
}

public enum ControlAppearance
{
    Secondary,
    Primary,
}

public enum InfoBarSeverity
{
    Informational,
    Success,
    Warning,
    Error,
}

/// <summary>Each value is the Unicode character the SymbolIcon shows for it.</summary>
public enum SymbolRegular
{
    Circle20 = 0x25CB,
    Checkmark20 = 0x2713,
    DismissCircle20 = 0x2297,
    ArrowCircleDown20 = 0x21E9,
    SlashCircle20 = 0x2298,
    Dismiss24 = 0x2715,
    Delete24 = 0x2421,
    Edit24 = 0x270E,
    Open24 = 0x2197,
    OpenOff24 = 0x2199,
    Folder24 = 0x25A4,
    Document24 = 0x25AF,
}

/// <summary>A window in the colours of the current theme; the title bar stays the system one.</summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
        DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow));

    public static readonly DependencyProperty WindowBackdropTypeProperty =
        DependencyProperty.Register(nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow));

    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }
}

/// <summary>A strip with the title on the left and the header on the right.</summary>
public class TitleBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar));

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(TitleBar));

    public TitleBar()
    {
        var title = new TextBlock { Margin = new Thickness(12, 6, 12, 6), VerticalAlignment = VerticalAlignment.Center };
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Title)) { Source = this });
        var header = new ContentControl();
        header.SetBinding(ContentProperty, new System.Windows.Data.Binding(nameof(Header)) { Source = this });
        var strip = new DockPanel();
        DockPanel.SetDock(title, Dock.Left);
        strip.Children.Add(title);
        strip.Children.Add(header);
        Content = strip;
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    /// <summary>The window's own buttons stay, so these only record the wish.</summary>
    public bool ShowMinimize { get; set; } = true;

    public bool ShowMaximize { get; set; } = true;
}

/// <summary>A button; Primary is written in a heavier weight.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, e) =>
                ((Button)d).FontWeight = (ControlAppearance)e.NewValue == ControlAppearance.Primary ? FontWeights.SemiBold : FontWeights.Normal));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }
}

/// <summary>A text box that shows its placeholder while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata(string.Empty, (d, _) => ((TextBox)d).ShowPlaceholder()));

    private Brush? _background;

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        ShowPlaceholder();
    }

    private void ShowPlaceholder()
    {
        var show = Text.Length == 0 && !string.IsNullOrEmpty(PlaceholderText);
        if (show && _background is null)
        {
            _background = Background ?? Brushes.Transparent;
            var hint = new TextBlock { Text = PlaceholderText, Foreground = Brushes.Gray, Background = _background, Margin = new Thickness(4, 2, 0, 0) };
            Background = new VisualBrush(hint) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
        }
        else if (!show && _background is not null)
        {
            Background = _background;
            _background = null;
        }
    }
}

/// <summary>A text box for a number: typed text becomes Value on Enter or when focus leaves.</summary>
public class NumberBox : TextBox
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumberBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((NumberBox)d).OnValueChanged()));

    public static readonly RoutedEvent ValueChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NumberBox));

    public double Minimum { get; set; } = double.MinValue;

    public double Maximum { get; set; } = double.MaxValue;

    public int MaxDecimalPlaces { get; set; } = 6;

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public event RoutedEventHandler ValueChanged
    {
        add => AddHandler(ValueChangedEvent, value);
        remove => RemoveHandler(ValueChangedEvent, value);
    }

    private void OnValueChanged()
    {
        Text = Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        RaiseEvent(new RoutedEventArgs(ValueChangedEvent, this));
    }

    /// <summary>Empty text clears the value; a number is clamped and rounded; other text is put back.</summary>
    private void Commit()
    {
        if (string.IsNullOrWhiteSpace(Text))
            Value = null;
        else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number))
            Value = Math.Round(Math.Clamp(number, Minimum, Maximum), MaxDecimalPlaces);
        Text = Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        Commit();
        base.OnLostKeyboardFocus(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Commit();
        base.OnKeyDown(e);
    }
}

/// <summary>A WPF password box with its Password as a plain property.</summary>
public class PasswordBox : ContentControl
{
    private readonly System.Windows.Controls.PasswordBox _box = new();

    public PasswordBox() => Content = _box;

    public string Password
    {
        get => _box.Password;
        set => _box.Password = value;
    }
}

/// <summary>A busy indicator: a progress bar, running while IsIndeterminate.</summary>
public class ProgressRing : ProgressBar
{
}

/// <summary>A message with a title, shown while open, coloured by its severity.</summary>
public class InfoBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(InfoBar), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(InfoBar), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(nameof(Severity), typeof(InfoBarSeverity), typeof(InfoBar),
            new PropertyMetadata(InfoBarSeverity.Informational, (d, _) => ((InfoBar)d).Paint()));

    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(InfoBar),
            new PropertyMetadata(false, (d, _) => ((InfoBar)d).Paint()));

    public static readonly DependencyProperty IsClosableProperty =
        DependencyProperty.Register(nameof(IsClosable), typeof(bool), typeof(InfoBar),
            new PropertyMetadata(true, (d, _) => ((InfoBar)d).Paint()));

    private readonly Border _frame = new() { BorderThickness = new Thickness(1), Padding = new Thickness(8) };
    private readonly System.Windows.Controls.Button _close = new() { Content = "×", Padding = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Top };

    public InfoBar()
    {
        var title = new TextBlock { FontWeight = FontWeights.SemiBold };
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Title)) { Source = this });
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Message)) { Source = this });
        _close.Click += (_, _) => IsOpen = false;
        var body = new DockPanel();
        DockPanel.SetDock(_close, Dock.Right);
        body.Children.Add(_close);
        body.Children.Add(new StackPanel { Children = { title, message } });
        _frame.Child = body;
        Content = _frame;
        Paint();
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

    public InfoBarSeverity Severity { get => (InfoBarSeverity)GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }

    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

    public bool IsClosable { get => (bool)GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }

    private void Paint()
    {
        Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
        _close.Visibility = IsClosable ? Visibility.Visible : Visibility.Collapsed;
        _frame.BorderBrush = Severity switch
        {
            InfoBarSeverity.Success => Brushes.SeaGreen,
            InfoBarSeverity.Warning => Brushes.Goldenrod,
            InfoBarSeverity.Error => Brushes.IndianRed,
            _ => Brushes.SteelBlue,
        };
    }
}

/// <summary>Shows the symbol's character.</summary>
public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Circle20, (d, e) => ((SymbolIcon)d).Text = char.ConvertFromUtf32((int)e.NewValue)));

    public SymbolIcon() => Text = char.ConvertFromUtf32((int)Symbol);

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
