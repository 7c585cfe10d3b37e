using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Controls;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MultiServerSync.Core;
using MultiServerSync.Models;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;
using WpfBrush = System.Windows.Media.SolidColorBrush;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;

namespace MultiServerSync.Services;

/// <summary>
/// One bulk operation — the progress + result log behind a batch dialog.
///
/// It owns the whole lifecycle the dialog used to manage piecemeal: building the
/// result list up front (so nothing waits on a first response), running workers in
/// parallel under the configured cap, the single progress bar, the success / failed
/// tally, and the <see cref="Cancel"/> that a running batch must be able to stop
/// mid-flight.
/// </summary>
public sealed partial class OperationBatch : ObservableObject
{
    private CancellationTokenSource? _cancellation;
    private ServerWork? _work;
    private string _operationName = "";

    public ObservableCollection<OperationResult> Results { get; } = [];

    public string Scope { get => Get<string>(""); set => Set(value); }

    /// <summary>True when at least one job ran with <c>sudo</c> (the header caption).</summary>
    public bool UsedSudo { get => Get<bool>(false); set => Set(value); }
    public bool HasResults => Results.Count > 0;
    public bool IsRunning => Get<bool>(false);
    public bool IsIdle => !IsRunning;
    public int Total => Results.Count;
    public int Done => Results.Count(x => x.State is JobState.Succeeded
                                        or JobState.Failed or JobState.Cancelled);
    public int SuccessCount => Results.Count(x => x.State is JobState.Succeeded);
    public int FailedCount => Results.Count(x => x.State is JobState.Failed);
    public bool CanRetry => !IsRunning && HasResults
        && Results.Any(x => x.State is JobState.Failed or JobState.Cancelled);

    /// <summary>A determinate bar while running; indeterminate (-1) before the first
    /// result is built and after a finish with nothing done.</summary>
    public double ProgressPercent => Total == 0 || (!IsRunning && Done == 0)
        ? -1 : 100.0 * Done / Total;

    public string ProgressText => Get<string>("Ready");

    /// <summary>Headline of the prominent result banner: what happened, in one phrase.</summary>
    public string SummaryText => Get<string>("");

    private string StatusText => Get<string>("");
    private string ErrorText => Get<string>("");

    /// <summary>Plain-text rendering of what's on screen, for the clipboard — status
    /// glyph, name, detail, and the full server output (which the list truncates).</summary>
    public string BuildTranscript()
    {
        var sb = new StringBuilder();
        if (SummaryText.Length > 0) sb.AppendLine(SummaryText).AppendLine();

        foreach (var r in Results)
        {
            var glyph = r.State switch
            {
                JobState.Succeeded => "✓",
                JobState.Failed => "✕",
                JobState.Cancelled => "–",
                JobState.Running => "…",
                _ => " ",
            };
            sb.AppendLine($"{glyph} {r.Name}");
            if (r.Detail.Length > 0) sb.AppendLine($"    {r.Detail}");
            if (r.Output.Length > 0)
                sb.AppendLine(r.Output.Trim().Split('\n')
                                       .Select(line => "    " + line.TrimEnd('\r'))
                                       .StringJoin("\n"));
        }
        var errors = StatusText.Length > 0 ? StatusText : ErrorText;
        if (errors.Length > 0)
            sb.AppendLine().AppendLine("Notices:").Append("    " + errors.Replace("\n", "\n    "));
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Sends <c>Ctrl-C</c> to the running scripts — a permissible interruption, exactly
    /// what pressing it in a terminal does, which most scripts' cleanup trap answers.
    /// </summary>
    public async Task InterruptAsync()
    {
        if (!IsRunning) return;
        Set("Requesting a graceful stop…", nameof(ProgressText));
        await Task.WhenAll(Results.Select(result => result.InterruptAsync()));
    }

    /// <summary>Ends the running scripts and their sudo helpers the hard way, on every
    /// target — the unconditional counterpart of <see cref="InterruptAsync"/>.</summary>
    public async Task KillAsync()
    {
        if (!IsRunning) return;
        Set("Killing the current scripts…", nameof(ProgressText));
        await Task.WhenAll(Results.Select(result => result.KillAsync()));
    }

    /// <summary>Stops the running batch: results not yet finished end as cancelled.</summary>
    public void Cancel() => _cancellation?.Cancel();

    /// <summary>Mirrors the pass/fail feedback of the SSH dialog and splits failures into
    /// the friendly security guidance and a copyable technical summary.</summary>
    public void TrackAll(IReadOnlyList<OperationBatch> sources, string operationName)
    {
        void Refresh()
        {
            var all = sources.SelectMany(source => source.Results).ToList();
            Raise(nameof(HasResults)); Raise(nameof(Total)); Raise(nameof(Done));
            Raise(nameof(SuccessCount)); Raise(nameof(FailedCount));
            Raise(nameof(ProgressPercent)); Raise(nameof(ProgressText)); Raise(nameof(CanRetry));
            if (IsRunning) return;

            Set(BuildSummary(operationName, all), nameof(SummaryText));

            var friendly = new List<string>();
            var details = new List<string>();
            foreach (var result in all.Where(result => result.State == JobState.Failed))
            {
                var (severity, advice) = SshAdvisor.Classify(result.ErrorText);
                if (severity == AdviceSeverity.Security)
                {
                    if (friendly.LastOrDefault() != advice) friendly.Add(advice);
                }
                else
                {
                    if (friendly.LastOrDefault() != SshAdvisor.GenericFailure)
                        friendly.Add(SshAdvisor.GenericFailure);
                    details.Add($"{result.Name}: {result.ErrorText}");
                }
            }
            Set(string.Join('\n', friendly), nameof(StatusText));
            Set(string.Join('\n', details), nameof(ErrorText));
        }

        foreach (var source in sources)
            source.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(HasResults) or nameof(Total) or nameof(Done)
                    or nameof(SuccessCount) or nameof(FailedCount) or nameof(ProgressPercent)
                    or nameof(ProgressText) or nameof(CanRetry) or nameof(IsRunning))
                    Refresh();
            };
        Refresh();
    }

    /// <summary>
    /// Runs a fresh batch — clearing whatever the log holds — over the given servers,
    /// gates them at <paramref name="maxParallel"/>, and ticks progress as each one ends.
    /// Total is known up front, so the bar is determinate the whole time. Workers never
    /// throw: a failure is a failed result.
    /// </summary>
    public async Task RunAsync(string operationName, IReadOnlyList<ServerEntry> servers,
        ServerWork work, int maxParallel)
    {
        _operationName = operationName;
        _work = work;
        Results.Clear();
        foreach (var server in servers)
            Results.Add(new OperationResult { Name = server.DisplayName, Server = server });
        Raise(nameof(Total)); Raise(nameof(Done)); Raise(nameof(HasResults));
        await RunAttemptAsync(work, Results.ToList(), maxParallel);
    }

    /// <summary>
    /// Runs the batch again over just the servers whose results failed or were cancelled
    /// — the rest are skipped outright.
    /// </summary>
    public async Task RetryFailedAsync(int maxParallel)
    {
        if (!CanRetry || _work is null) return;

        var failed = Results.Where(result => result.State is JobState.Failed or JobState.Cancelled)
                            .ToList();
        await RunAttemptAsync(_work, failed, maxParallel);
    }

    private async Task RunAttemptAsync(ServerWork work, IReadOnlyList<OperationResult> targets,
        int maxParallel)
    {
        Set("", nameof(SummaryText));
        Set("", nameof(StatusText));
        Set("", nameof(ErrorText));
        UsedSudo = false;
        Set(true, nameof(IsRunning));
        Raise(nameof(IsIdle)); Raise(nameof(HasResults)); Raise(nameof(CanRetry));
        Set($"Running {_operationName.ToLower()} on {targets.Count} servers…", nameof(ProgressText));

        using var cts = new CancellationTokenSource();
        _cancellation = cts;
        var ct = cts.Token;
        var gate = new SemaphoreSlim(Math.Max(1, maxParallel));
        var doneLock = new Lock();

        await Task.WhenAll(targets.Select(async result =>
        {
            var entered = false;
            try
            {
                await gate.WaitAsync(ct);
                entered = true;
                result.State = JobState.Running;
                var progress = new OperationProgress(result);
                await work(progress);
            }
            catch (OperationCanceledException)
            {
                result.State = JobState.Cancelled;
                result.Detail = "Cancelled";
            }
            catch (Exception ex)
            {
                result.State = JobState.Failed;
                result.ErrorText = SshService.Describe(ex, result.Server);
            }
            finally
            {
                if (entered) gate.Release();
                lock (doneLock) Set($"{Done} of {Total} servers handled", nameof(ProgressText));
                Raise(nameof(ProgressPercent)); Raise(nameof(Done));
                Raise(nameof(SuccessCount)); Raise(nameof(FailedCount));
            }
        }));

        _cancellation = null;
        Set(false, nameof(IsRunning));
        Raise(nameof(IsIdle)); Raise(nameof(ProgressPercent)); Raise(nameof(CanRetry));
        Set(cts.IsCancellationRequested
            ? $"{_operationName} stopped"
            : $"{_operationName} finished on {targets.Count} servers", nameof(ProgressText));
    }
}
