/*
 * Tracks one server's part in an operation: its status, message, duration, remote process ids and
 * accumulated text output. Output lives in a private buffer, and only the methods that change that
 * buffer raise a change event for Output; the other values are plain properties. Titles, status
 * text, icon and colour are derived from Server and Status on each read. ResetJob and Reset return
 * the result to Pending before another run, while StartNextRun keeps earlier output and appends a
 * separator.
 */
using MultiServerSync.Core;
using System.Text;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace MultiServerSync.Models;

public enum OperationStatus { Pending, Running, Success, Failed, Cancelled }

public sealed class OperationResult : ObservableObject
{
    private readonly StringBuilder output = new();

    public OperationResult(ServerEntry server, string scope = null)
    {
        Server = server;
        Scope = scope;
    }

    public ServerEntry Server { get; }
    public string Scope { get; set; }
    public string Title => Server?.Display ?? "-";
    /// <summary>
    /// Falls back to Host only when Name is null; an empty Name stays empty.
    /// </summary>
    public string ShortTitle => Server?.Name ?? Server?.Host ?? "-";
    public string FullTitle => (string.IsNullOrWhiteSpace(Scope) ? "" : Scope + " | ") + Title;
    public string User => Server?.User ?? "";
    public int RemotePid { get; set; }
    public int RemoteGroup { get; set; }
    public bool Interrupted { get; set; }
    public OperationStatus Status { get; set; } = OperationStatus.Pending;
    public string Message { get; set; }
    public TimeSpan Duration { get; set; }
    public string ShortStatus => ShortLineConverter.Shorten(string.IsNullOrEmpty(Message) ? StatusText : Message);
    /// <summary>
    /// Formats whole seconds and milliseconds, not minutes, so 75.25 s gives 75:250. Pending
    /// results and zero durations show nothing.
    /// </summary>
    public string DurationText => Status == OperationStatus.Pending || Duration <= TimeSpan.Zero ? "" : $"{(int)Duration.TotalSeconds:00}:{Duration.Milliseconds:000}";
    public string Output => output.ToString();
    public bool IsRunning => Status == OperationStatus.Running;

    public SymbolRegular StatusSymbol => Status switch
    {
        OperationStatus.Success => SymbolRegular.CheckmarkCircle24,
        OperationStatus.Failed => SymbolRegular.DismissCircle24,
        OperationStatus.Cancelled => SymbolRegular.StopCircle24,
        OperationStatus.Running => SymbolRegular.ArrowSyncCircle24,
        _ => SymbolRegular.Circle24
    };

    /// <summary>
    /// Creates a new brush on every read.
    /// </summary>
    public Brush StatusBrush => Status switch
    {
        OperationStatus.Success => new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E)),
        OperationStatus.Failed => new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
        OperationStatus.Cancelled => new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
        OperationStatus.Running => new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)),
        _ => new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF))
    };

    public string StatusText => Status switch
    {
        OperationStatus.Success => "Успешно",
        OperationStatus.Failed => "Ошибка",
        OperationStatus.Cancelled => "Прервано",
        OperationStatus.Running => "Выполняется",
        _ => "Ожидает"
    };

    public void Append(string line)
    {
        output.AppendLine(line);
        Raise(nameof(Output));
    }

    /// <summary>
    /// Does nothing while Running. Otherwise it clears the output and status but keeps RemotePid,
    /// RemoteGroup and Interrupted, unlike Reset.
    /// </summary>
    public void ResetJob()
    {
        if (Status != OperationStatus.Running)
        {
            if (output.Length > 0)
            {
                output.Clear();
                Raise(nameof(Output));
            }

            Status = OperationStatus.Pending;
            Message = "";
            Duration = TimeSpan.Zero;
        }
    }

    public void ClearOutput()
    {
        if (output.Length > 0)
        {
            output.Clear();
            Raise(nameof(Output));
        }
    }

    /// <summary>
    /// Makes sure the previous text ends its line, then adds a blank line and a header block with
    /// the current time between two rules.
    /// </summary>
    public void StartNextRun(string header)
    {
        if (output.Length > 0 && output[^1] != '\n')
            output.AppendLine();
        output.AppendLine();
        output.AppendLine("────────────────────────────────────────");
        output.AppendLine($"{DateTime.Now:HH:mm:ss} {header}");
        output.AppendLine("────────────────────────────────────────");
        Raise(nameof(Output));
    }

    /// <summary>
    /// Clears the output and every run field unconditionally, including the remote ids and the
    /// interrupted flag.
    /// </summary>
    public void Reset()
    {
        if (output.Length > 0)
        {
            output.Clear();
            Raise(nameof(Output));
        }

        RemotePid = 0;
        RemoteGroup = 0;
        Interrupted = false;
        Status = OperationStatus.Pending;
        Message = "";
        Duration = TimeSpan.Zero;
    }
}
