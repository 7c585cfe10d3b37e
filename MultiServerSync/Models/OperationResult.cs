/*
 * Tracks one server's run of an operation: status, message, duration and the output that worker
 * code appends line by line. Only the output buffer sits behind a lock, so appends and reads of
 * Output never overlap; the other properties are plain fields. Titles, status text, symbol and
 * brush are computed on each read, and the setters announce every dependent name so bindings
 * refresh. StartNextRun keeps earlier output under a header, Reset wipes it, and both return the
 * status to Pending while leaving the remote job fields alone.
 */
using System.Text;
using System.Windows.Media;
using MultiServerSync.Core;
using Wpf.Ui.Controls;

namespace MultiServerSync.Models;

/// Состояние операции на одном сервере: статус, сообщение, длительность и накопленный вывод.
public sealed class OperationResult : ObservableObject
{
    /// <summary>
    /// Touched only inside _sync; Output returns a copy of its text.
    /// </summary>
    private readonly StringBuilder _output = new();
    private string _scope = string.Empty;
    private OperationStatus _status = OperationStatus.Pending;
    private string _message = "в очереди";
    private TimeSpan _duration;
    /// <summary>
    /// Guards _output alone; each read, append and clear enters it through EnterScope in a using
    /// block.
    /// </summary>
    private readonly Lock _sync = new();

    public OperationResult(ServerEntry server, string? scope = null)
    {
        Server = server;
        _scope = scope ?? string.Empty;
    }

    public ServerEntry Server { get; }

    /// Метка области (например, имя вкладки), которая ставится перед именем сервера в заголовках.
    public string Scope
    {
        get => _scope;
        set
        {
            if (Set(ref _scope, value ?? string.Empty))
            {
                // Both titles prefix Scope: Scope "Tab 2" and PaneLabel "web" give ShortTitle "Tab
                // 2 · web".
                RaiseMany(nameof(ShortTitle), nameof(FullTitle));
            }
        }
    }

    /// Полное имя сервера с адресом.
    public string Title => Server.Display;

    /// Короткое: метка области и имя сервера без адреса.
    public string ShortTitle => Scope.Length == 0 ? Server.PaneLabel : Scope + " · " + Server.PaneLabel;

    /// Метка области и полное имя сервера с адресом.
    public string FullTitle => Scope.Length == 0 ? Title : Scope + " · " + Title;

    public string User => Server.User;

    /// PID процесса, запущенного на удалённой стороне.
    public int RemotePid { get; set; }

    /// Группа процессов на удалённой стороне.
    public int RemoteGroup { get; set; }

    /// Операция на этом сервере прервана.
    public bool Interrupted { get; set; }

    public OperationStatus Status
    {
        get => _status;
        set
        {
            if (Set(ref _status, value))
            {
                // All five of these depend only on Status.
                RaiseMany(nameof(StatusSymbol), nameof(StatusBrush), nameof(StatusText), nameof(ShortStatus), nameof(IsRunning));
            }
        }
    }

    public string Message
    {
        get => _message;
        set
        {
            if (Set(ref _message, value))
            {
                RaiseMany(nameof(StatusText), nameof(ShortStatus));
            }
        }
    }

    public TimeSpan Duration
    {
        get => _duration;
        set
        {
            if (Set(ref _duration, value))
            {
                RaiseMany(nameof(StatusText), nameof(DurationText));
            }
        }
    }

    /// Краткая строка состояния без заголовка, обрезанная до 60 символов.
    public string ShortStatus
    {
        get
        {
            // Failed and Cancelled ignore Message, so only Success and Running show custom text.
            string text = Status switch
            {
                OperationStatus.Success => string.IsNullOrWhiteSpace(Message) ? "успешно" : Message,
                OperationStatus.Failed => "ошибка",
                OperationStatus.Running => string.IsNullOrWhiteSpace(Message) ? "выполняется" : Message,
                OperationStatus.Cancelled => "отменено",
                _ => "в очереди",
            };
            // A 70-character text becomes its first 57 characters plus "…", 58 in all; exactly 60
            // characters stay untouched.
            return text.Length > 60 ? text[..57] + "…" : text;
        }
    }

    /// <summary>
    /// A zero duration shows nothing; 1.26 seconds shows "1.3 с", with the current culture's
    /// decimal separator.
    /// </summary>
    public string DurationText => Duration > TimeSpan.Zero ? $"{Duration.TotalSeconds:0.0} с" : string.Empty;

    /// Накопленный вывод операции.
    public string Output
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _output.ToString();
            }
        }
    }

    public bool IsRunning => Status == OperationStatus.Running;

    public SymbolRegular StatusSymbol => Status switch
    {
        OperationStatus.Success => SymbolRegular.Checkmark20,
        OperationStatus.Failed => SymbolRegular.DismissCircle20,
        OperationStatus.Running => SymbolRegular.ArrowCircleDown20,
        OperationStatus.Cancelled => SymbolRegular.SlashCircle20,
        _ => SymbolRegular.Circle20,
    };

    /// <summary>
    /// Frozen brushes are immutable and can be shared by every instance and read from any thread.
    /// </summary>
    private static readonly SolidColorBrush Grey = Freeze(Color.FromRgb(0x8A, 0x8A, 0x8A));
    private static readonly SolidColorBrush Blue = Freeze(Color.FromRgb(0x4C, 0xA6, 0xFF));
    private static readonly SolidColorBrush Green = Freeze(Color.FromRgb(0x4C, 0xC2, 0x6A));
    private static readonly SolidColorBrush Red = Freeze(Color.FromRgb(0xE8, 0x5C, 0x5C));
    private static readonly SolidColorBrush Orange = Freeze(Color.FromRgb(0xE8, 0xA5, 0x3C));

    private static SolidColorBrush Freeze(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    public Brush StatusBrush => Status switch
    {
        OperationStatus.Success => Green,
        OperationStatus.Failed => Red,
        OperationStatus.Running => Blue,
        OperationStatus.Cancelled => Orange,
        _ => Grey,
    };

    /// Строка состояния для мелкого шрифта.
    public string StatusText
    {
        get
        {
            List<string> parts = new();
            // The status word always comes first; Success with Message "done" and 2.5 seconds
            // gives "успешно · done · 2.5 с".
            parts.Add(Status switch
            {
                OperationStatus.Success => "успешно",
                OperationStatus.Failed => "ошибка",
                OperationStatus.Running => "выполняется",
                OperationStatus.Cancelled => "отменено",
                _ => "в очереди",
            });

            if (!string.IsNullOrWhiteSpace(Message))
            {
                parts.Add(Message);
            }

            if (Duration > TimeSpan.Zero)
            {
                parts.Add($"{Duration.TotalSeconds:0.0} с");
            }

            return string.Join(" · ", parts);
        }
    }

    public void Append(string line)
    {
        // Empty input is dropped, but a whitespace-only line is still appended.
        if (string.IsNullOrEmpty(line))
        {
            return;
        }

        using (_sync.EnterScope())
        {
            // Trailing CR/LF is trimmed so AppendLine adds exactly one line break per call.
            _output.AppendLine(line.TrimEnd('\r', '\n'));
        }

        // The change is raised after the lock is released, so handlers never run while holding it.
        Raise(nameof(Output));
    }

    /// Сбрасывает след удалённой операции.
    public void ResetJob()
    {
        // Clears only the remote process trail; output, status and message are untouched.
        RemotePid = 0;
        RemoteGroup = 0;
        Interrupted = false;
    }

    public void ClearOutput()
    {
        using (_sync.EnterScope())
        {
            _output.Clear();
        }
        Raise(nameof(Output));
    }

    /// Начало нового прогона: если вывод уже есть, под ним добавляется строка-заголовок, прежний вывод сохраняется.
    public void StartNextRun(string header)
    {
        using (_sync.EnterScope())
        {
            // A header is written only when earlier output exists, so the first run starts without
            // one.
            if (_output.Length > 0)
            {
                _output.AppendLine();
                _output.AppendLine(header);
                _output.AppendLine();
            }
        }

        // These setters raise their own notifications; Output is raised last because its
        // setter-less text changed above.
        Duration = TimeSpan.Zero;
        Message = string.Empty;
        Status = OperationStatus.Pending;
        Raise(nameof(Output));
    }

    public void Reset()
    {
        using (_sync.EnterScope())
        {
            _output.Clear();
        }

        Duration = TimeSpan.Zero;
        Message = string.Empty;
        Status = OperationStatus.Pending;
        Raise(nameof(Output));
    }
}
