using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using MultiServerSync.Core;
using MultiServerSync.Models;

namespace MultiServerSync.Services;

/// <summary>
/// One bulk operation — the progress + result log behind the output panel.
///
/// It owns the whole lifecycle: building the result list up front (so nothing waits on
/// a first response), running workers in parallel under the configured cap, and the
/// <see cref="Cancel"/> that a running batch must be able to stop mid-flight. It writes
/// no log lines; the tab that runs it does.
/// </summary>
public sealed partial class OperationBatch : ObservableObject
{
    private CancellationTokenSource? _cancellation;
    private ServerWork? _work;
    private IReadOnlyList<OperationBatch> _sources = [];
    private string _operationName = "";
    private bool _isRunning;
    private bool _usedSudo;

    public ObservableCollection<OperationResult> Results { get; } = [];

    /// <summary>The tab the batch belongs to; the summary puts it before each server's name.</summary>
    public string Scope { get; set; } = "";

    /// <summary>True when the jobs run with <c>sudo</c>, so signals to them need it too.</summary>
    public bool UsedSudo { get => _usedSudo; set => Set(ref _usedSudo, value); }
    public bool HasResults => Results.Count > 0;
    public bool IsRunning { get => _isRunning; private set => Set(ref _isRunning, value); }
    public bool IsIdle => !IsRunning;
    public int Total => Results.Count;

    /// <summary>Plain-text rendering of what's on screen, for the clipboard — each server's
    /// title, status and the full server output.</summary>
    public string BuildTranscript()
    {
        var sb = new StringBuilder();
        foreach (var r in Results)
        {
            sb.AppendLine($"{r.FullTitle} — {r.StatusText}");
            if (r.Output.Length > 0)
                sb.AppendLine(r.Output.TrimEnd());
            sb.AppendLine();
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Sends <c>Ctrl-C</c> to the running scripts — a permissible interruption, exactly
    /// what pressing it in a terminal does, which most scripts' cleanup trap answers.
    /// </summary>
    public Task InterruptAsync() => SignalAsync("INT");

    /// <summary>Ends the running scripts and their sudo helpers the hard way, on every
    /// target — the unconditional counterpart of <see cref="InterruptAsync"/>.</summary>
    public Task KillAsync() => SignalAsync("KILL");

    private async Task SignalAsync(string signal)
    {
        var settings = AppState.Current.Settings;
        await Task.WhenAll(Results.Where(result => result.IsRunning && result.RemotePid > 0).Select(result =>
        {
            result.Interrupted = true;
            return SshService.SignalJobAsync(result.Server, settings, result.RemotePid, result.RemoteGroup, signal, UsedSudo);
        }));
    }

    /// <summary>Stops the running batch (a summary stops its sources): results not yet finished
    /// end as cancelled.</summary>
    public void Cancel()
    {
        _cancellation?.Cancel();
        foreach (var source in _sources) source.Cancel();
    }

    /// <summary>The summary of several tabs' runs: their results, each marked with its tab.
    /// Cancel and retry pass to the sources.</summary>
    public void Load(IReadOnlyList<OperationBatch> sources, string operationName)
    {
        _operationName = operationName;
        _work = null;
        _sources = sources;
        Results.Clear();
        foreach (var source in sources)
            foreach (var result in source.Results)
            {
                result.Scope = source.Scope;
                Results.Add(result);
            }
        Raise(nameof(Total)); Raise(nameof(HasResults));
    }

    /// <summary>
    /// Runs the batch over the given servers, gated at <paramref name="maxParallel"/>. A server
    /// that already has a result keeps it, and its earlier output stays under a header line.
    /// Workers never throw: a failure is a failed result.
    /// </summary>
    public async Task RunAsync(string operationName, IReadOnlyList<ServerEntry> servers,
        int maxParallel, ServerWork work)
    {
        _operationName = operationName;
        _work = work;
        var results = servers.Select(server =>
            Results.FirstOrDefault(result => result.Server.Id == server.Id) ?? new OperationResult(server)).ToList();
        Results.Clear();
        foreach (var result in results)
            Results.Add(result);
        Raise(nameof(Total)); Raise(nameof(HasResults));
        await RunAttemptAsync(work, results, maxParallel);
    }

    /// <summary>
    /// Runs the batch again over just the servers whose results failed or were cancelled
    /// — the rest are skipped outright. A summary has each source retry its own.
    /// </summary>
    public async Task RetryFailedAsync(int maxParallel)
    {
        if (_sources.Count > 0)
        {
            await Task.WhenAll(_sources.Select(source => source.RetryFailedAsync(maxParallel)));
            return;
        }
        if (IsRunning || _work is null) return;

        var failed = Results.Where(result => result.Status is OperationStatus.Failed or OperationStatus.Cancelled)
                            .ToList();
        await RunAttemptAsync(_work, failed, maxParallel);
    }

    private async Task RunAttemptAsync(ServerWork work, IReadOnlyList<OperationResult> targets,
        int maxParallel)
    {
        foreach (var result in targets)
        {
            result.StartNextRun("── " + _operationName + " ──");
            result.ResetJob();
        }
        IsRunning = true;
        Raise(nameof(IsIdle));

        using var cts = new CancellationTokenSource();
        _cancellation = cts;
        var ct = cts.Token;
        using var gate = new SemaphoreSlim(Math.Max(1, maxParallel));

        try
        {
            await Task.WhenAll(targets.Select(async result =>
            {
                var entered = false;
                var clock = new Stopwatch();
                try
                {
                    await gate.WaitAsync(ct);
                    entered = true;
                    clock.Start();
                    result.Status = OperationStatus.Running;
                    await work(result.Server, result, ct);
                    if (result.Status == OperationStatus.Running)
                        result.Status = OperationStatus.Success;
                }
                catch (OperationCanceledException)
                {
                    result.Status = OperationStatus.Cancelled;
                }
                catch (Exception ex)
                {
                    result.Message = SshService.Describe(ex, result.Server);
                    result.Append("ОШИБКА: " + ex.Message);
                    result.Status = OperationStatus.Failed;
                }
                finally
                {
                    if (entered)
                    {
                        gate.Release();
                        result.Duration = clock.Elapsed;
                    }
                }
            }));
        }
        finally
        {
            _cancellation = null;
            IsRunning = false;
            Raise(nameof(IsIdle));
        }
    }
}
