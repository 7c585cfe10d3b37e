using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MultiServerSync.Core;
using MultiServerSync.Models;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace MultiServerSync.Services;

/// <summary>
/// SSH/SFTP transport (SSH.NET). Connections are short-lived, one per call —
/// SSH.NET's SftpClient is not thread-safe, so per-call clients avoid sharing one
/// across parallel work.
/// </summary>
public static class SshService
{
    /// <summary>
    /// Logs in with the server's password, and answers a keyboard-interactive prompt with it too.
    /// </summary>
    public static ConnectionInfo BuildConnectionInfo(ServerEntry server, AppSettings settings)
    {
        var keyboard = new KeyboardInteractiveAuthenticationMethod(server.User);
        keyboard.AuthenticationPrompt += (_, e) =>
        {
            foreach (var prompt in e.Prompts)
                prompt.Response = server.Password;
        };
        return new ConnectionInfo(server.Host, server.Port, server.User,
            new PasswordAuthenticationMethod(server.User, server.Password), keyboard)
        {
            Timeout = TimeSpan.FromSeconds(settings.ConnectTimeoutSeconds),
        };
    }

    // -- Command / script execution --------------------------------------------------

    /// <summary>
    /// Runs one command and collects its output. <see cref="AppSettings.CommandTimeoutSeconds"/>
    /// bounds it: past that it is cancelled and the outcome says TimedOut.
    /// </summary>
    public static Task<CommandOutcome> RunCommandAsync(ServerEntry server, AppSettings settings,
        string command, CancellationToken ct) => ExecuteAsync(server, settings, command, null, null, ct);

    /// <summary>
    /// Runs a shell script, streaming each output line to <paramref name="live"/> as it's
    /// produced. With <paramref name="sudo"/>, runs it as root via
    /// <c>sudo -n</c> — non-interactive by design (<c>-n</c>), since there's
    /// no terminal here to answer a password prompt.
    ///
    /// The script runs in a process group of its own and first prints the job marker with its
    /// pid and group; that line goes to <paramref name="onJob"/> instead of the output, which is
    /// what lets <see cref="SignalJobAsync"/> interrupt the script afterwards.
    /// </summary>
    public static Task<CommandOutcome> RunScriptAsync(ServerEntry server, AppSettings settings,
        string script, bool sudo, Action<string>? live, CancellationToken ct,
        Action<int, int>? onJob = null)
    {
        // Under setsid the shell leads its own session and group, so its pid is the group too.
        var command = "setsid -w sh -c " + ShellQuote("echo \"msync:job:$$:$$\"\n" + script.Replace("\r\n", "\n"));
        return ExecuteAsync(server, settings, sudo ? "sudo -n " + command : command, live, onJob ?? ((_, _) => { }), ct);
    }

    /// <summary>Runs a command under the command timeout; with <paramref name="onJob"/>, job marker lines go there instead of the output.</summary>
    private static Task<CommandOutcome> ExecuteAsync(ServerEntry server, AppSettings settings,
        string command, Action<string>? live, Action<int, int>? onJob, CancellationToken ct) => Task.Run(async () =>
    {
        // Scripts may run for a long time; cancellation is the way out, and the
        // keep-alive stops an idle link from being dropped while they work.
        var info = BuildConnectionInfo(server, settings);
        const string jobMarker = "msync:job:";

        using var client = new SshClient(info);
        client.KeepAliveInterval = TimeSpan.FromSeconds(30);
        client.Connect();
        try
        {
            using var cmd = client.CreateCommand(command);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(settings.CommandTimeoutSeconds));
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            var execution = cmd.ExecuteAsync(stop.Token);

            var output = new StringBuilder();
            using (var reader = new StreamReader(cmd.OutputStream, Encoding.UTF8))
            {
                while (reader.ReadLine() is { } line)
                {
                    if (onJob is not null && line.StartsWith(jobMarker, StringComparison.Ordinal))
                    {
                        var ids = line[jobMarker.Length..].Split(':', ' ');
                        if (ids.Length >= 2 && int.TryParse(ids[0], out var pid)
                            && int.TryParse(ids[1], out var group))
                            onJob(pid, group);
                        continue;
                    }
                    output.Append(line).Append('\n');
                    live?.Invoke(line);
                }
            }

            var timedOut = false;
            try { await execution; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                timedOut = true;
            }
            ct.ThrowIfCancellationRequested();
            return new CommandOutcome(cmd.ExitStatus, output.ToString(), cmd.Error, timedOut, cmd.ExitSignal);
        }
        finally
        {
            try { client.Disconnect(); } catch { }
        }
    }, ct);

    /// <summary>
    /// Sends <c>kill -SIG</c> to a job's process group over its own connection — the
    /// interrupt and kill buttons, and the path that must not rely on the job's channel
    /// being reachable for writing.
    ///
    /// The group is tried first so one signal ends every helper the script spawned;
    /// the plain pid is the fallback. Returns whether any of the attempts landed.
    /// </summary>
    public static async Task<bool> SignalJobAsync(ServerEntry server, AppSettings settings,
        int pid, int group, string signal, bool sudo)
    {
        if (string.IsNullOrEmpty(signal) || !signal.All(char.IsAsciiLetterOrDigit)) return false;
        var command = $"kill -{signal} -{pid} 2>/dev/null || PATH=/usr/bin:/bin kill -{signal} -{group} 2>/dev/null || PATH=/usr/bin:/bin kill -{signal} {pid} 2>/dev/null";
        if (sudo) command = "sudo -n sh -c " + ShellQuote(command);
        var outcome = await RunCommandAsync(server, settings, command, CancellationToken.None);
        return outcome.ExitCode == 0;
    }

    // -- Upload ------------------------------------------------------------------

    /// <summary>
    /// Uploads local files and directories to <paramref name="remoteRoot"/> on the
    /// server, walking each tree recursively and preserving its structure — a
    /// dropped folder arrives under its own name.
    ///
    /// Files already on the remote are compared as <see cref="UploadOptions"/> says:
    /// up to date ones are left alone, others are replaced only with
    /// <see cref="UploadOptions.Overwrite"/>. Each file sent, replaced or left alone gets an
    /// output line (<c>→</c>, <c>замена (…)</c>, <c>пропуск (…)</c>).
    /// </summary>
    public static Task<UploadStats> UploadAsync(
        ServerEntry server, AppSettings settings,
        IReadOnlyList<TransferItem> items, string remoteRoot,
        UploadOptions options, ConcurrentDictionary<string, string> localHashes,
        Action<string> report, CancellationToken ct,
        Action<UploadStep>? step = null) => Task.Run(() =>
    {
        var info = BuildConnectionInfo(server, settings);
        using var sftp = new SftpClient(info);
        step?.Invoke(UploadStep.Connecting);
        sftp.Connect();

        try
        {
            var stats = new Counters();
            var root = ResolveHome(sftp, NormalizeRemote(remoteRoot));

            var directories = new List<string> { root };
            var files = new List<(string Local, string Remote)>();
            foreach (var item in items)
            {
                var local = item.FullPath;
                if (Directory.Exists(local))
                {
                    var top = CombineRemote(root, Path.GetFileName(Path.TrimEndingDirectorySeparator(local)));
                    directories.Add(top);
                    foreach (var dir in Directory.EnumerateDirectories(local, "*", SearchOption.AllDirectories))
                        directories.Add(CombineRemote(top, ToRemoteRelative(local, dir)));
                    foreach (var file in Directory.EnumerateFiles(local, "*", SearchOption.AllDirectories))
                        files.Add((file, CombineRemote(top, ToRemoteRelative(local, file))));
                }
                else if (File.Exists(local))
                {
                    files.Add((local, CombineRemote(root, Path.GetFileName(local))));
                }
            }

            var known = new HashSet<string>(StringComparer.Ordinal);
            foreach (var dir in directories)
            {
                ct.ThrowIfCancellationRequested();
                EnsureDirectory(sftp, dir, known, stats);
            }

            if (options.MatchByHash) step?.Invoke(UploadStep.CheckingHashes);
            var scan = new Scan(options,
                options.MatchByHash
                    ? HashRemote(server, settings, [.. files.Select(f => f.Remote)], ct)
                    : new Dictionary<string, string>(),
                localHashes);

            // First what goes: files already there are compared, then the rest is copied.
            if (options.MatchByDate) step?.Invoke(UploadStep.CheckingDates);
            var plan = new List<(string Local, string Remote, FileInfo Info, string? Replaces)>();
            foreach (var (local, remote) in files)
            {
                ct.ThrowIfCancellationRequested();
                var localInfo = new FileInfo(local);
                string? replaces = null;
                if (sftp.Exists(remote))
                {
                    var (same, why) = Compare(sftp.GetAttributes(remote), localInfo, local, remote, scan);
                    if (same)
                    {
                        stats.UpToDate++;
                        report($"пропуск ({why}) {remote}");
                        continue;
                    }
                    if (!scan.Options.Overwrite)
                    {
                        stats.Skipped++;
                        report($"пропуск (уже есть, замена выключена) {remote}");
                        continue;
                    }
                    replaces = why;
                }
                plan.Add((local, remote, localInfo, replaces));
            }

            step?.Invoke(UploadStep.Copying);
            foreach (var (local, remote, localInfo, replaces) in plan)
            {
                ct.ThrowIfCancellationRequested();
                if (replaces is not null)
                    report($"замена ({replaces}) {remote}");
                using (var stream = File.OpenRead(local))
                    sftp.UploadFile(stream, remote, canOverride: true);
                if (scan.Options.PreserveTimestamps)
                {
                    var attributes = sftp.GetAttributes(remote);
                    attributes.LastAccessTimeUtc = localInfo.LastAccessTimeUtc;
                    attributes.LastWriteTimeUtc = localInfo.LastWriteTimeUtc;
                    sftp.SetAttributes(remote, attributes);
                }
                report("→ " + remote);

                stats.Files++;
                stats.Bytes += localInfo.Length;
                stats.Uploaded.Add(new UploadedFile(local, remote, localInfo.Length));
            }

            return new UploadStats(stats.Files, stats.Skipped, stats.UpToDate,
                                   stats.Dirs, stats.Bytes, stats.Uploaded);
        }
        finally
        {
            try { sftp.Disconnect(); } catch { }
        }
    }, ct);

    /// <summary>
    /// Compares uploaded files against the server via <c>sha256sum</c> and deletes any
    /// whose remote hash differs from the local one, so each surviving file is known to
    /// have arrived intact. Returns the number of files verified.
    ///
    /// Remote paths are batched into as few commands as possible; a file whose remote
    /// hash can't be read is neither counted nor deleted. Each such file, and each mismatch,
    /// gets an output line.
    /// </summary>
    public static Task<int> VerifyChecksumsAsync(
        ServerEntry server, AppSettings settings,
        IReadOnlyList<UploadedFile> files,
        ConcurrentDictionary<string, string> localHashes,
        Action<string> report, CancellationToken ct) => Task.Run(() =>
    {
        if (files.Count == 0) return 0;

        report("Сверка контрольных сумм: файлов " + files.Count + "…");
        var remote = HashRemote(server, settings, [.. files.Select(f => f.RemotePath)], ct);

        var verified = 0;
        var mismatched = new List<string>();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            if (!remote.TryGetValue(file.RemotePath, out var actual))
            {
                report("НЕ СВЕРЕНО " + file.RemotePath);
                continue;
            }
            var expected = localHashes.GetOrAdd(file.LocalPath, HashLocalFile);
            if (actual == expected) verified++;
            else
            {
                report("РАСХОЖДЕНИЕ " + file.RemotePath);
                mismatched.Add(file.RemotePath);
            }
        }

        if (mismatched.Count > 0)
        {
            report($"Файлы с расхождением удалены с сервера: {mismatched.Count}.");
            RunCommandAsync(server, settings, "rm -f -- " + string.Join(' ', mismatched.Select(ShellQuote)), ct)
                .GetAwaiter().GetResult();
        }
        return verified;
    }, ct);

    // -- Directory tree (for the remote file browser) ---------------------

    public static Task<IReadOnlyList<RemoteEntry>> ListDirectoryAsync(
        ServerEntry server, AppSettings settings, string path, CancellationToken ct) =>
        Task.Run<IReadOnlyList<RemoteEntry>>(() =>
        {
            var info = BuildConnectionInfo(server, settings);
            using var sftp = new SftpClient(info);
            sftp.Connect();
            try
            {
                var entries = sftp.ListDirectory(ResolveHome(sftp, NormalizeRemote(path)));
                return entries
                    .Where(ft => ft.Name is not "." and not "..")
                    .Select(ft => new RemoteEntry(
                        Name: ft.Name,
                        FullPath: ft.FullName,
                        IsDirectory: ft.IsDirectory,
                        Length: ft.IsDirectory ? 0 : ft.Length,
                        Modified: ft.LastWriteTime))
                    .ToList();
            }
            finally
            {
                try { sftp.Disconnect(); } catch { }
            }
        }, ct);

    public static Task CreateRemoteDirectoryAsync(ServerEntry server, AppSettings settings,
        string path, CancellationToken ct) => Task.Run(() =>
    {
        var info = BuildConnectionInfo(server, settings);
        using var sftp = new SftpClient(info);
        sftp.Connect();
        try { sftp.CreateDirectory(ResolveHome(sftp, NormalizeRemote(path))); }
        finally
        {
            try { sftp.Disconnect(); } catch { }
        }
    }, ct);

    // -- Connection readiness -------------------------------------------------

    /// <summary>Asks the server which authentication methods it accepts, by offering the
    /// "none" method and reading the list that comes back with its refusal.</summary>
    public static Task<IReadOnlyList<string>> ProbeAllowedAuthenticationsAsync(
        ServerEntry server, AppSettings settings, CancellationToken ct) =>
        Task.Run<IReadOnlyList<string>>(() =>
        {
            var info = BuildConnectionInfo(server, settings);
            var none = new NoneAuthenticationMethod(info.Username);
            using var client = new SshClient(new ConnectionInfo(info.Host, info.Port, info.Username, none) { Timeout = info.Timeout });
            try { client.Connect(); }
            catch (SshAuthenticationException refusal)
            {
                // Expected: SSH.NET offers "none" itself first, and its refusal ends with the
                // list the server allows, as in "… (password,keyboard-interactive)."
                var open = refusal.Message.LastIndexOf('(');
                if (open >= 0) return refusal.Message[(open + 1)..].TrimEnd('.', ')').Split(',');
            }
            finally
            {
                try { client.Disconnect(); } catch { }
            }
            return none.AllowedAuthentications ?? [];
        }, ct);

    /// <summary>Like <see cref="ProbeAllowedAuthenticationsAsync"/>, but never throws — failures
    /// resolve to an empty list, which the caller takes as "no readiness hint".</summary>
    public static async Task<IReadOnlyList<string>> TryProbeAuthMethodsAsync(
        ServerEntry server, AppSettings settings)
    {
        try
        {
            return await ProbeAllowedAuthenticationsAsync(server, settings, CancellationToken.None);
        }
        catch { return []; }
    }

    /// <summary>Plain words for the usual failures; anything else keeps its own message.</summary>
    public static string Describe(Exception ex, ServerEntry server)
    {
        return ex switch
        {
            SshAuthenticationException
                => $"Сервер не принял вход пользователя {server.User}: проверьте имя и пароль.",
            SocketException => $"Сервер {server.Host}:{server.Port} недоступен.",
            SshOperationTimeoutException
              or TimeoutException => $"Сервер {server.Host}:{server.Port} не ответил вовремя.",
            OperationCanceledException => "Отменено.",
            _ => ex.Message,
        };
    }

    public static string NormalizeRemote(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "~";
        return path;
    }

    // Posix-style remote joins: '/' separators regardless of host OS,
    // and the tilde stays a home-dir shortcut rather than expanded client-side.
    public static string CombineRemote(string basePath, string name)
    {
        basePath = NormalizeRemote(basePath);
        var trimmed = basePath.TrimEnd('/');
        return trimmed.Length == 0 ? "/" + name : trimmed + "/" + name;
    }

    public static string ParentRemote(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "/") return "/";
        var last = path.TrimEnd('/').LastIndexOf('/');
        return last <= 0 ? "/" : path[..last];
    }

    /// <summary>Single-quotes a value for a POSIX shell.</summary>
    public static string ShellQuote(string value) =>
        "'" + value.Replace("'", "'\\''") + "'";

    private static string ResolveHome(SftpClient sftp, string path) =>
        path == "~" ? sftp.WorkingDirectory
        : path.StartsWith("~/", StringComparison.Ordinal) ? CombineRemote(sftp.WorkingDirectory, path[2..])
        : path;

    private static string ToRemoteRelative(string root, string path) =>
        Path.GetRelativePath(root, path).Replace('\\', '/');

    private static void EnsureDirectory(SftpClient sftp, string path, HashSet<string> known, Counters stats)
    {
        if (path == "/" || !known.Add(path)) return;
        EnsureDirectory(sftp, ParentRemote(path), known, stats);
        if (sftp.Exists(path)) return;
        sftp.CreateDirectory(path);
        stats.Dirs++;
    }

    /// <summary>Whether the remote file is up to date, and the words for why it is or isn't.</summary>
    private static (bool Same, string Why) Compare(SftpFileAttributes remote, FileInfo local, string localPath,
        string remotePath, Scan scan)
    {
        if (!scan.Options.Matching) return (false, "сверка выключена");
        if (remote.Size != local.Length) return (false, "другой размер");
        if (scan.Options.MatchByDate
            && Math.Abs((remote.LastWriteTimeUtc - local.LastWriteTimeUtc).TotalSeconds) < 1)
            return (true, "та же дата");
        if (scan.Options.MatchByHash
            && scan.RemoteHashes.TryGetValue(remotePath, out var hash)
            && hash == scan.LocalHash(localPath))
            return (true, "то же содержимое");
        return (false, scan.Options.MatchByHash ? "другое содержимое" : "другая дата");
    }

    private static string HashLocalFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>Hashes the given remote files with <c>sha256sum</c>, in batches of about
    /// 128 KB of arguments; files that are missing or unreadable are left out.</summary>
    private static Dictionary<string, string> HashRemote(ServerEntry server, AppSettings settings,
        IReadOnlyList<string> paths, CancellationToken ct)
    {
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        var batch = new StringBuilder();

        void Flush()
        {
            if (batch.Length == 0) return;
            var outcome = RunCommandAsync(server, settings, "sha256sum --" + batch + " 2>/dev/null", ct)
                .GetAwaiter().GetResult();
            foreach (var line in outcome.StdOut.Split('\n'))
            {
                var separator = line.IndexOf("  ", StringComparison.Ordinal);
                if (separator == 64)
                    hashes[line[(separator + 2)..].TrimEnd('\r')] = line[..separator];
            }
            batch.Clear();
        }

        foreach (var path in paths)
        {
            batch.Append(' ').Append(ShellQuote(path));
            if (batch.Length > 128 * 1024) Flush();
        }
        Flush();
        return hashes;
    }

    private sealed class Scan(UploadOptions options, IReadOnlyDictionary<string, string> remoteHashes,
                              ConcurrentDictionary<string, string> localHashes)
    {
        public UploadOptions Options { get; } = options;
        public IReadOnlyDictionary<string, string> RemoteHashes { get; } = remoteHashes;

        public string LocalHash(string path) => localHashes.GetOrAdd(path, HashLocalFile);
    }

    private sealed class Counters
    {
        public int Files;
        public int Skipped;
        public int UpToDate;
        public int Dirs;
        public long Bytes;
        public readonly List<UploadedFile> Uploaded = [];
    }
}
