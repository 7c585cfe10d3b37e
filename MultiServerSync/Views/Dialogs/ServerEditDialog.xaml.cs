using System.Buffers;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MultiServerSync.Models;
using MultiServerSync.Services;
using Wpf.Ui.Controls;

namespace MultiServerSync.Views.Dialogs;

/// <summary>
/// Диалог добавления и правки сервера.
/// </summary>
/// <remarks>
/// Поля переносятся в переданный <see cref="ServerEntry"/> только после нажатия «Сохранить», так что
/// «Отмена» оставляет его нетронутым. Кнопка «Проверить» открывает соединение без сохранения.
/// </remarks>
public partial class ServerEditDialog : FluentWindow
{
    private readonly ServerEntry _target;
    private readonly string _originalHost;

    /// <summary>
    /// Конструктор диалога добавления и правки сервера
    /// </summary>
    public ServerEditDialog(ServerEntry entry, bool isNew)
    {
        InitializeComponent();

        _target = entry;
        Title = isNew ? "Новый сервер" : "Сервер: " + entry.Display;

        NameBox.Text = entry.Name;
        HostBox.Text = entry.Host;
        _originalHost = entry.Host.Trim();
        DataObject.AddPastingHandler(HostBox, OnHostPaste);
        PortBox.Value = entry.Port <= 0 ? 22 : entry.Port;
        UserBox.Text = string.IsNullOrWhiteSpace(entry.User) ? "root" : entry.User;
        PasswordBox.Password = entry.Password;

        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>
    /// Снимок того, что сейчас в полях — то, что проверяется и пишется в настройки
    /// </summary>
    private ServerEntry Snapshot() => new()
    {
        Name = NameBox.Text.Trim(),
        Host = HostBox.Text.Trim(),
        Port = (int)(PortBox.Value ?? 22),
        User = UserBox.Text.Trim(),
        Password = PasswordBox.Password
    };

    private bool Validate(out string error)
    {
        if (string.IsNullOrWhiteSpace(HostBox.Text))
        {
            error = "Укажите IP-адрес.";
            return false;
        }

        var host = HostBox.Text.Trim();
        if (host != _originalHost && !IsIpv4(host))
        {
            error = "IP-адрес — четыре числа от 0 до 255 через точку, например 203.0.113.10.";
            return false;
        }

        var port = (int)(PortBox.Value ?? 0);
        if (port is < 1 or > 65535)
        {
            error = "Порт должен быть от 1 до 65535.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(UserBox.Text))
        {
            error = "Укажите пользователя.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Обычный IPv4-адрес — четыре числа в текстовом формате
    /// </summary>
    private static bool IsIpv4(string text)
    {
        var octets = text.Split('.');
        return octets.Length == 4 && octets.All(p =>
            p.Length is > 0 and <= 3 && p.All(char.IsAsciiDigit) && int.Parse(p) <= 255);
    }

    /// <summary>
    /// Пробел не приходит в `PreviewTextInput`, поэтому он глотается здесь
    /// </summary>
    private void OnHostPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
            e.Handled = true;
    }

    /// <summary>
    /// Набранные символы не попадают в поле напрямую — каждый проходит через <see cref="TypeHostChar"/>
    /// </summary>
    private void OnHostPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = true;
        foreach (var ch in e.Text)
            TypeHostChar(ch);
    }

    /// <summary>
    /// Ввод адреса октет за октетом: принимаются только цифры и точки; цифра, которой октет не продолжить,
    /// начинает следующий, а завершённый октет сразу получает точку (пока октетов меньше четырёх).
    /// </summary>
    /// <remarks>
    /// Ввод в середину текста вставляет символ как есть, без автодополнения.
    /// </remarks>
    private void TypeHostChar(char c)
    {
        if (!char.IsAsciiDigit(c) && c != '.')
            return;

        var text = HostBox.Text;
        var start = HostBox.SelectionStart;
        var head = text[..start];
        var tail = text[(start + HostBox.SelectionLength)..];

        if (tail.Length > 0)
        {
            Put(head + c, tail);
            return;
        }

        var octets = head.Split('.');
        var octet = octets[^1];

        if (c == '.')
        {
            if (octet.Length > 0 && octets.Length < 4)
                Put(head + ".", tail);
            return;
        }

        if (octet.Length > 0 && !StartsOctet(octet, c))
        {
            if (octets.Length >= 4)
                return;
            head += ".";
            octets = head.Split('.');
        }

        head += c;
        var current = head.Split('.')[^1];
        if (octets.Length < 4 && StopsOctet(current))
            head += ".";

        Put(head, tail);
    }

    private void Put(string head, string tail)
    {
        HostBox.Text = head + tail;
        HostBox.SelectionStart = head.Length;
        HostBox.SelectionLength = 0;
    }

    /// <summary>
    /// Суффикс «:порт» (например `203.0.113.10:2222`) переносится в поле порта; из остального текста
    /// в поле попадают только цифры и точки.
    /// </summary>
    private void OnHostPaste(object sender, DataObjectPastingEventArgs e)
    {
        e.CancelCommand();

        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text)
            return;

        text = text.Trim();

        var colon = text.LastIndexOf(':');
        if (colon > 0 && int.TryParse(text[(colon + 1)..], out var port) && port is >= 1 and <= 65535)
        {
            PortBox.Value = port;
            text = text[..colon];
        }

        var digits = new string(text.Where(c => char.IsAsciiDigit(c) || c == '.').ToArray());
        var start = HostBox.SelectionStart;
        var current = HostBox.Text;
        Put(current[..start] + digits, current[(start + HostBox.SelectionLength)..]);
    }

    /// <summary>
    /// Можно ли продолжить октет этой цифрой: в нём меньше трёх цифр, он не «0»
    /// и с новой цифрой не превышает 255.
    /// </summary>
    internal static bool StartsOctet(string octet, char digit)
        => octet.Length < 3 && octet != "0" && int.TryParse(octet + digit, out var value) && value <= 255;

    /// <summary>
    /// Завершён ли октет: три цифры, «0» или любая следующая цифра дала бы больше 255.
    /// </summary>
    internal static bool StopsOctet(string octet)
        => octet.Length == 3 || octet == "0" || (int.TryParse(octet, out var value) && value * 10 > 255);

    private void Show(InfoBarSeverity severity, string title, string message)
    {
        TestResult.Severity = severity;
        TestResult.Title = title;
        TestResult.Message = message;
        TestResult.IsOpen = true;
    }

    private async void OnTest(object sender, RoutedEventArgs e)
    {
        if (!Validate(out var error))
        {
            Show(InfoBarSeverity.Warning, "Не хватает данных", error);
            return;
        }

        var probe = Snapshot();
        var settings = AppState.Current.Settings;

        TestButton.IsEnabled = false;
        TestSpinner.Visibility = Visibility.Visible;
        Show(InfoBarSeverity.Informational, "Подключение…", $"{probe.Host}:{probe.Port} под пользователем {probe.User}");

        try
        {
            try
            {
                var outcome = await SshService.RunCommandAsync(probe, settings, "uname -a", CancellationToken.None);
                var info = string.IsNullOrWhiteSpace(outcome.StdOut) ? outcome.StdErr : outcome.StdOut;
                Show(InfoBarSeverity.Success, "Подключение работает", info.Trim());
                AppLog.Success("Проверка из диалога прошла: " + probe.Display);
            }
            catch (Exception ex)
            {
                var explained = SshService.Describe(ex, probe);

                if (ex is Renci.SshNet.Common.SshAuthenticationException)
                {
                    var methods = await SshService.TryProbeAuthMethodsAsync(probe, settings);
                    if (methods.Count > 0)
                    {
                        explained += "\nСервер разрешает: " + string.Join(", ", methods) + ".";

                        if (!methods.Contains("password") && !methods.Contains("keyboard-interactive"))
                        {
                            explained += " Вход по паролю отключён — паролем зайти не получится.";
                        }
                    }
                }

                Show(InfoBarSeverity.Error, "Не подключилось", explained);
                AppLog.Error("Проверка из диалога не прошла: " + explained, probe.Display);
            }
        }
        finally
        {
            TestButton.IsEnabled = true;
            TestSpinner.Visibility = Visibility.Collapsed;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (!Validate(out var error))
        {
            Show(InfoBarSeverity.Warning, "Не хватает данных", error);
            return;
        }

        _target.Name = NameBox.Text.Trim();
        _target.Host = HostBox.Text.Trim();
        _target.Port = (int)(PortBox.Value ?? 22);
        _target.User = UserBox.Text.Trim();
        _target.Password = PasswordBox.Password;

        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
