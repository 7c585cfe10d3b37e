using MultiServerSync.Models;
using MultiServerSync.Services;

namespace MultiServerSync.Tests;

public class OperationBatchTests
{
    private static List<ServerEntry> Servers(int count) =>
        Enumerable.Range(1, count).Select(i => new ServerEntry { Name = "s" + i, Host = "127.0.0.1" }).ToList();

    [Fact]
    public async Task RunsAtMostTheCapAtOnceAndRetriesOnlyTheFailed()
    {
        var servers = Servers(5);
        var batch = new OperationBatch();
        int running = 0, peak = 0;
        var runs = new List<string>();
        var failNext = new HashSet<string> { "s2" };
        ServerWork work = async (server, result, ct) =>
        {
            var now = Interlocked.Increment(ref running);
            lock (runs) { peak = Math.Max(peak, now); runs.Add(server.Name); }
            // The delay keeps runs overlapping long enough for the peak to show the cap.
            await Task.Delay(100, ct);
            Interlocked.Decrement(ref running);
            result.Append("ran " + server.Name);
            // Remove makes s2 fail only on its first attempt; s3 fails by status without throwing.
            if (failNext.Remove(server.Name)) throw new InvalidOperationException("boom");
            if (server.Name == "s3") result.Status = OperationStatus.Failed;
        };

        await batch.RunAsync("тест", servers, 2, work);

        Assert.Equal(2, peak);
        Assert.Equal(5, batch.Results.Count);
        Assert.Equal([OperationStatus.Success, OperationStatus.Failed, OperationStatus.Failed, OperationStatus.Success, OperationStatus.Success],
            batch.Results.Select(r => r.Status));
        var failed = batch.Results[1];
        Assert.Equal("boom", failed.Message);
        Assert.Contains("ОШИБКА: boom", failed.Output);
        Assert.True(failed.Duration > TimeSpan.Zero);

        runs.Clear();
        // Only s2 and s3 run again, whatever the cap.
        await batch.RetryFailedAsync(4);
        Assert.Equal(["s2", "s3"], runs.Order());
        Assert.Equal(OperationStatus.Success, failed.Status);
        Assert.Contains("── тест ──", failed.Output);
        Assert.StartsWith("ran s2", failed.Output);

        // A new run keeps the results of servers it had and drops the others.
        await batch.RunAsync("снова", servers.Take(2).ToList(), 2, work);
        Assert.Same(failed, batch.Results[1]);
        Assert.Equal(2, batch.Results.Count);
        Assert.Contains("── снова ──", failed.Output);
    }

    [Fact]
    public async Task CancelStopsTheRunningAndTheQueued()
    {
        var batch = new OperationBatch();
        var started = new TaskCompletionSource();
        // With a cap of 1, one server runs and two wait; Cancel must mark the waiting ones
        // Cancelled too.
        var run = batch.RunAsync("тест", Servers(3), 1, async (server, result, ct) =>
        {
            started.TrySetResult();
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
        });
        await started.Task;
        Assert.True(batch.IsRunning);

        batch.Cancel();
        await run;

        Assert.False(batch.IsRunning);
        Assert.All(batch.Results, r => Assert.Equal(OperationStatus.Cancelled, r.Status));
    }

    [Fact]
    public async Task InterruptReachesTheRemoteScript()
    {
        var batch = new OperationBatch();
        var settings = TestServer.Settings();
        CommandOutcome? outcome = null;
        var run = batch.RunAsync("команда", [TestServer.Entry()], 1, async (server, result, ct) =>
        {
            // The callback stores the remote pid and group, which InterruptAsync needs to reach
            // the script.
            outcome = await SshService.RunScriptAsync(server, settings, "echo started\nsleep 30\necho never", false, result.Append, ct,
                (pid, group) => { result.RemotePid = pid; result.RemoteGroup = group; });
        });
        var result = batch.Results[0];
        // Waits up to 10 seconds for the script's first line.
        for (var i = 0; i < 100 && !result.Output.Contains("started"); i++)
            await Task.Delay(100);
        Assert.True(result.RemotePid > 0);

        var clock = System.Diagnostics.Stopwatch.StartNew();
        await batch.InterruptAsync();
        await run;

        // The script sleeps 30 seconds, so ending well within 15 shows the interrupt stopped it.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), clock.Elapsed.ToString());
        Assert.True(result.Interrupted);
        // A missing exit code counts as -1 and also passes.
        Assert.NotEqual(0, outcome!.ExitCode ?? -1);
        Assert.DoesNotContain("never", result.Output);
    }

    [Fact]
    public async Task SummaryShowsEachTabsResultsUnderItsTitleAndCancelsAndRetriesThem()
    {
        var first = new OperationBatch { Scope = "Главная" };
        var second = new OperationBatch { Scope = "Вторая" };
        var attempts = 0;
        await first.RunAsync("копирование", Servers(1), 1, (_, r, _) =>
        {
            r.Append("первый");
            // The first attempt throws and the retry succeeds, so attempts ends at 2.
            return ++attempts == 1 ? throw new IOException("сбой") : Task.CompletedTask;
        });
        var blocking = true;
        var running = second.RunAsync("копирование", Servers(2), 1,
            (_, _, ct) => blocking ? Task.Delay(Timeout.Infinite, ct) : Task.CompletedTask);

        var summary = new OperationBatch();
        // Load gathers the results of every batch run under this title, each labelled with its
        // batch's Scope.
        summary.Load([first, second], "копирование");

        Assert.Equal(["Главная", "Вторая", "Вторая"], summary.Results.Select(r => r.Scope));
        var transcript = summary.BuildTranscript();
        // Port 22 is the entry's default, since Servers sets none.
        Assert.Contains("Главная · s1 (127.0.0.1:22) — ошибка", transcript);
        Assert.Contains("первый", transcript);

        // Cancelling the summary must stop the second batch's own run, which is awaited next.
        summary.Cancel();
        await running.WaitAsync(TimeSpan.FromSeconds(10));
        // The first result had already failed and stays Failed.
        Assert.All(summary.Results.Skip(1), r => Assert.Equal(OperationStatus.Cancelled, r.Status));

        blocking = false;
        // Retrying through the summary reruns both the failed and the cancelled results on their
        // own batches.
        await summary.RetryFailedAsync(1);
        Assert.Equal(2, attempts);
        Assert.All(summary.Results, r => Assert.Equal(OperationStatus.Success, r.Status));
    }
}
