/*
 * Integration tests that run the real upload and checksum verification against the local test SSH
 * server, then read the results back with shell commands over the same connection settings. Each
 * test makes its own fresh local and remote folders, so tests share no files. UploadOptions is
 * built from four positional flags, and the assertions pin down how those flags steer sending,
 * skipping, replacing and hash checks.
 */
using System.Collections.Concurrent;
using MultiServerSync.Models;
using MultiServerSync.Services;

namespace MultiServerSync.Tests;

public class UploadTests
{
    private readonly ServerEntry _server = TestServer.Entry();
    private readonly AppSettings _settings = TestServer.Settings();

    /// <summary>
    /// Log lines are added under a lock, since the callback may run from more than one thread. Step
    /// tracking is passed in only when a list is given; otherwise null goes in. Each call gets a
    /// new empty dictionary.
    /// </summary>
    private Task<UploadStats> Upload(IReadOnlyList<TransferItem> items, string remote, UploadOptions options, List<string> lines, List<UploadStep>? steps = null)
        => SshService.UploadAsync(_server, _settings, items, remote, options, new ConcurrentDictionary<string, string>(),
            line => { lock (lines) lines.Add(line); }, CancellationToken.None, steps is null ? null : steps.Add);

    /// <summary>
    /// Returns the command's stdout with the trailing newline trimmed, so assertions can compare
    /// exact strings.
    /// </summary>
    private async Task<string> Remote(string command)
        => (await SshService.RunCommandAsync(_server, _settings, command, CancellationToken.None)).StdOut.Trim();

    [Fact]
    public async Task SendsAFileAndAFolderTreeWithTheirDates()
    {
        var local = TestServer.LocalDir();
        var file = Path.Combine(local, "top.txt");
        File.WriteAllText(file, "top");
        var folder = Path.Combine(local, "tree");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "beta");
        // A fixed UTC stamp on a nested file is later compared with the remote mtime, so the
        // file's date must survive the copy.
        var stamp = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(folder, "sub", "b.txt"), stamp);

        var remote = TestServer.RemoteDir();
        var lines = new List<string>();
        var steps = new List<UploadStep>();
        var stats = await Upload([new TransferItem(file), new TransferItem(folder)], remote,
            new UploadOptions(true, true, false, false), lines, steps);

        Assert.Equal(3, stats.FilesSent);
        Assert.Equal(3, stats.Files.Count);
        // With the fourth flag false, only these two steps are reported, in this order, with no
        // hash-checking step.
        Assert.Equal([UploadStep.Connecting, UploadStep.Copying], steps);
        Assert.Equal(3, lines.Count(l => l.StartsWith("→ ")));
        // remote[2..] drops the leading "~/", so the path is relative to the directory the remote
        // shell starts in. The sorted listing shows the top file at the root and the folder copied
        // under its own name "tree" with its subfolder.
        Assert.Equal("./top.txt\n./tree/a.txt\n./tree/sub/b.txt", await Remote($"cd {remote[2..]} && find . -type f | sort"));
        Assert.Equal("alpha|beta|top", await Remote($"cd {remote[2..]} && printf '%s|%s|%s' \"$(cat tree/a.txt)\" \"$(cat tree/sub/b.txt)\" \"$(cat top.txt)\""));
        Assert.Equal(new DateTimeOffset(stamp).ToUnixTimeSeconds().ToString(), await Remote($"stat -c %Y {remote[2..]}/tree/sub/b.txt"));
    }

    [Fact]
    public async Task ExistingFilesAreLeftAloneSkippedOrReplaced()
    {
        var local = TestServer.LocalDir();
        var file = Path.Combine(local, "f.txt");
        File.WriteAllText(file, "same");
        var remote = TestServer.RemoteDir();
        var item = new[] { new TransferItem(file) };
        // Seeds the remote copy; the log of this first upload is thrown away.
        await Upload(item, remote, new UploadOptions(true, true, false, false), []);

        // Same size and date: up to date by date.
        var lines = new List<string>();
        // With the third flag on and the file unchanged, it counts as up to date and produces
        // exactly one log line.
        var stats = await Upload(item, remote, new UploadOptions(true, true, true, false), lines);
        Assert.Equal((0, 1), (stats.FilesSent, stats.FilesUpToDate));
        Assert.StartsWith("пропуск (та же дата) ", Assert.Single(lines));

        // Another date, same content: up to date by hash, not by date.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-3));
        lines.Clear();
        var steps = new List<UploadStep>();
        stats = await Upload(item, remote, new UploadOptions(true, false, true, true), lines, steps);
        Assert.Equal((0, 1), (stats.FilesSent, stats.FilesUpToDate));
        Assert.StartsWith("пропуск (то же содержимое) ", Assert.Single(lines));
        Assert.Contains(UploadStep.CheckingHashes, steps);

        // Other content: skipped without Overwrite, replaced with it.
        File.WriteAllText(file, "diff");
        lines.Clear();
        stats = await Upload(item, remote, new UploadOptions(false, true, true, true), lines);
        // A differing file with the first flag false counts as skipped, not up to date. The remote
        // content stays "same".
        Assert.Equal((0, 1), (stats.FilesSent, stats.FilesSkipped));
        Assert.StartsWith("пропуск (уже есть, замена выключена) ", Assert.Single(lines));
        Assert.Equal("same", await Remote($"cat {remote[2..]}/f.txt"));

        lines.Clear();
        stats = await Upload(item, remote, new UploadOptions(true, true, true, true), lines);
        Assert.Equal(1, stats.FilesSent);
        // When replacing, the reason line comes first, then the "→ " send line.
        Assert.StartsWith("замена (другое содержимое) ", lines[0]);
        Assert.StartsWith("→ ", lines[1]);
        Assert.Equal("diff", await Remote($"cat {remote[2..]}/f.txt"));
    }

    [Fact]
    public async Task VerifyFindsAMismatchAndAnUnreadableFile()
    {
        var local = TestServer.LocalDir();
        File.WriteAllText(Path.Combine(local, "good.txt"), "good");
        File.WriteAllText(Path.Combine(local, "bad.txt"), "bad");
        File.WriteAllText(Path.Combine(local, "gone.txt"), "gone");
        var remote = TestServer.RemoteDir();
        var stats = await Upload(Directory.GetFiles(local).Select(f => new TransferItem(f)).ToList(), remote,
            new UploadOptions(true, true, false, false), []);
        // Appending changes bad.txt's content, and removing gone.txt leaves nothing to read,
        // giving one mismatch and one unreadable file.
        await Remote($"cd {remote[2..]} && echo x >> bad.txt && rm gone.txt");

        var lines = new List<string>();
        var verified = await SshService.VerifyChecksumsAsync(_server, _settings, stats.Files, new ConcurrentDictionary<string, string>(),
            lines.Add, CancellationToken.None);

        // Only good.txt matches, so the count of verified files is 1.
        Assert.Equal(1, verified);
        Assert.Contains(lines, l => l.StartsWith("РАСХОЖДЕНИЕ ") && l.EndsWith("/bad.txt"));
        Assert.Contains(lines, l => l.StartsWith("НЕ СВЕРЕНО ") && l.EndsWith("/gone.txt"));
        // After verification only good.txt is left on the server. This means the mismatched
        // bad.txt no longer exists there.
        Assert.Equal("good.txt", await Remote($"ls {remote[2..]}"));
    }
}
