/*
 * Wraps SSH.NET for the rest of the program. It builds credentials from a server entry, runs
 * one-off commands and uploaded bash scripts, signals remote job groups, uploads file trees over
 * SFTP, lists and creates remote directories, probes authentication methods and checks uploads by
 * SHA-256. Each remote operation opens its own short-lived client inside Task.Run, so the blocking
 * SSH.NET calls stay off the caller's thread, and most first await AuthCache.PreauthorizeAsync.
 * UploadAsync fills a Counters accumulator and returns an UploadStats. VerifyChecksumsAsync then
 * uses that result's file list together with the same local-hash dictionary.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MultiServerSync.Models;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace MultiServerSync.Services;

/// <summary>
/// One file the upload actually sent: the local source, the remote path it was written to, and its
/// size. VerifyChecksumsAsync looks up remote sums by RemotePath and local hashes by LocalPath.
/// </summary>
public sealed record UploadedFile(string LocalPath, string RemotePath, long Size);

/// <summary>One run's upload tally plus exactly what landed where — consumed by the checksum verification.</summary>
public sealed record UploadStats(int FilesSent, int FilesSkipped, int FilesUpToDate, int DirsCreated, long BytesSent,
    IReadOnlyList<UploadedFile> Files);

/// <summary>
/// Result of a remote exec. ExitCode is null when the command timed out or was cancelled before an
/// exit status was read, and ExitSignal carries whatever signal name SSH.NET reported.
/// </summary>
public sealed record CommandOutcome(int? ExitCode, string StdOut, string StdErr, bool TimedOut,
    string? ExitSignal)
{
    /// <summary>
    /// Merges the two non-exit endings into one message. With the 30-minute CommandTimeout a
    /// timeout reads "Timed out after 30 min"; otherwise it is the exit signal, or null for a
    /// normal end, which lets callers fall back to the exit code.
    /// </summary>
    public string? Interruption => TimedOut ? $"Timed out after {SshService.CommandTimeout.TotalMinutes:0} min" : ExitSignal;
}

/// <summary>Shared SSH/SFTP helpers.</summary>
public static partial class SshService
{
    /// <summary>
    /// Used as the exec limit in RunCommandAsync and also quoted in its log line and in
    /// Interruption, so changing it changes both the limit and the messages.
    /// </summary>
    internal static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Password servers offer plain password auth first and keyboard-interactive second, and every
    /// interactive prompt is answered with the same stored password. Key servers get only
    /// public-key auth, and the connect timeout comes from settings in seconds.
    /// </summary>
    public static ConnectionInfo BuildConnectionInfo(ServerEntry server, AppSettings settings)
    {
        AuthenticationMethod[] methods;

        if (server.UsePassword)
        {
            var keyboard = new KeyboardInteractiveAuthenticationMethod(server.Username);
            keyboard.AuthenticationPrompt += (_, e) =>
            {
                foreach (var prompt in e.Prompts)
                    prompt.Response = server.Password;
            };

            methods =
            [
                new PasswordAuthenticationMethod(server.Username, server.Password),
                keyboard,
            ];
        }
        else
        {
            // Environment variables such as %USERPROFILE% are expanded before the existence check,
            // so a blank or missing key path fails here with FileNotFoundException rather than
            // during the handshake.
            var keyPath = Environment.ExpandEnvironmentVariables(server.KeyPath.Trim());
            if (string.IsNullOrWhiteSpace(keyPath) || !File.Exists(keyPath))
                throw new FileNotFoundException($"Private key not found: {keyPath}");

            // An empty passphrase selects the overload for an unencrypted key.
            var key = string.IsNullOrEmpty(server.KeyPassphrase)
                ? new PrivateKeyFile(keyPath)
                : new PrivateKeyFile(keyPath, server.KeyPassphrase);
            methods = [new PrivateKeyAuthenticationMethod(server.Username, key)];
        }

        return new ConnectionInfo(server.Host, server.Port, server.Username, methods)
        {
            Timeout = TimeSpan.FromSeconds(settings.ConnectTimeoutSeconds),
        };
    }

    /// <summary>Run one remote command in a bounded exec channel. Never throws for a non-zero exit code (the
    /// code is reported so the caller can show it). Connection-level failures always throw.</summary>
    public static async Task<CommandOutcome> RunCommandAsync(ServerEntry server, AppSettings settings, string command, CancellationToken ct)
    {
        // The command is logged before anything connects, so a failed connect still leaves it in
        // the log.
        AppLog.Write($"exec: {command}");
        await AuthCache.PreauthorizeAsync(server, settings, ct);

        // The connect, execute and read steps block, so they run together on a pool thread. The
        // cancellation token is polled inside rather than passed to Task.Run.
        var outcome = await Task.Run(() =>
        {
            using var client = new SshClient(BuildConnectionInfo(server, settings));
            client.Connect();

            using var cmd = client.CreateCommand(command);
            cmd.CommandTimeout = CommandTimeout;

            var result = cmd.BeginExecute();
            // Polls every 100 ms instead of blocking in EndExecute, so cancellation can be
            // noticed. On cancel the command is asked to stop, the loop exits, and EndExecute
            // reports how it ended.
            while (!result.IsCompleted)
            {
                if (ct.IsCancellationRequested)
                {
                    try { cmd.CancelAsync(); } catch (SshException) { }
                    break;
                }
                Thread.Sleep(100);
            }
            try
            {
                // EndExecute reports a timeout or a cancellation as an exception. Both become
                // outcomes with a null exit code and empty output, and any other exception escapes
                // to the caller.
                cmd.EndExecute(result);
            }
            catch (SshOperationTimeoutException)
            {
                AppLog.Warn($"command TIMED OUT after {CommandTimeout.TotalSeconds:0}s: {command}");
                try { cmd.CancelAsync(); } catch (SshException) { }
                return new CommandOutcome(null, "", "", true, cmd.ExitSignal);
            }
            catch (OperationCanceledException)
            {
                return new CommandOutcome(null, "", "", false, cmd.ExitSignal);
            }
            // A finished command keeps its exit status even when it is non-zero; only the logging
            // below reacts to it.
            return new CommandOutcome(cmd.ExitStatus, cmd.Result, cmd.Error, false, cmd.ExitSignal);
        });

        // Non-zero exits are logged, never thrown, so a check command reports instead of failing.
        // The interruption message is logged only when there was no exit code to show.
        if (outcome.ExitCode is { } code && code != 0)
            AppLog.Warn($"exec: exit {code}: {command}");
        else if (outcome.Interruption is { } reason)
            AppLog.Warn($"exec: {reason}: {command}");
        // Stdout and stderr are logged as one trimmed block, stdout first.
        var output = (outcome.StdOut + outcome.StdErr).Trim();
        if (!string.IsNullOrWhiteSpace(output))
            AppLog.Write(output, "out");
        // Cancellation overrides any outcome: the result is discarded and
        // OperationCanceledException reaches the caller.
        if (ct.IsCancellationRequested)
            throw new OperationCanceledException(ct);
        return outcome;
    }

    /// <summary>Run a bash script through a temporary remote file (upload then exec then cleanup). Output
    /// streams live through <paramref name="live"/> (stdout and stderr are read concurrently). When
    /// <paramref name="onJob"/> is set the script is started under <c>setsid bash</c> so it is its own
    /// process group and ships a <c>JOB group pid</c> header line — which this method intercepts and hands to
    /// <paramref name="onJob"/> while still streaming the output — so a running script can be paused or
    /// cancelled remotely via <see cref="SignalJobAsync"/>.</summary>
    public static async Task<CommandOutcome> RunScriptAsync(ServerEntry server, AppSettings settings, string script,
        bool sudo, Action<string>? live, CancellationToken ct, Action<int, int>? onJob = null)
    {
        AppLog.Write($"script {script.Length} chars, sudo {sudo}, jobControl {(onJob is { } ? "yes" : "no")}, on {server}");
        await AuthCache.PreauthorizeAsync(server, settings, ct);

        // A GUID-named hidden file under /tmp keeps concurrent runs on one server from overwriting
        // each other's scripts.
        var remote = $"/tmp/.multiserversync-{Guid.NewGuid():N}";
        // A shebang line is prepended and CRLF endings become LF; otherwise bash would see a
        // trailing carriage return on every line.
        var body = Encoding.UTF8.GetBytes("#!/usr/bin/env bash\n" + script.Replace("\r\n", "\n"));
        // With a sudo password, -S reads it from stdin and -p '' suppresses the prompt text so it
        // stays out of the output. Without a password, -n makes sudo fail at once instead of
        // waiting for input that never comes.
        var prefix = !sudo ? "" : settings.SudoUsePassword ? "sudo -S -p '' " : "sudo -n ";
        // For job control, setsid starts a new session whose bash prints its own PID twice as the
        // JOB header; as the session leader its PID is also its process group. It then execs bash
        // on the script, passed as $0, so the script keeps that PID and group, and -w makes setsid
        // wait for it to end.
        var launch = onJob is null
            ? $"{prefix}bash {remote}"
            : $"{prefix}setsid -w bash -c 'echo \"JOB $$ $$\"; exec bash \"$0\"' {remote}";

        var outcome = await Task.Run(() =>
        {
            // The script is uploaded over a separate SFTP connection that is closed before the
            // exec connection opens.
            using (var sftp = new SftpClient(BuildConnectionInfo(server, settings)))
            {
                sftp.Connect();
                using var upload = new MemoryStream(body);
                sftp.UploadFile(upload, remote);
                sftp.ChangePermissions(remote, 700);
            }

            using var client = new SshClient(BuildConnectionInfo(server, settings));
            client.Connect();
            try
            {
                AppLog.Write($"exec: {launch}");
                using var cmd = client.CreateCommand(launch);
                var result = cmd.BeginExecute();
                // The password is written as soon as the command starts, matching the sudo -S
                // prefix chosen above.
                if (sudo && settings.SudoUsePassword)
                {
                    using var input = cmd.CreateInputStream();
                    input.Write(Encoding.UTF8.GetBytes(server.Password + "\n"));
                }

                var stdout = new StringBuilder();
                var stderr = new StringBuilder();
                // headerSeen starts true when no job callback was given, so Header never
                // intercepts anything in that case.
                var headerSeen = onJob is null;
                // Only the first stdout line is examined. A well-formed header is handed to onJob
                // and dropped from the output, while any other first line stays as normal output,
                // and parsing stops either way. Example: "JOB 4321 4321" calls onJob(4321, 4321).
                bool Header(string line)
                {
                    if (headerSeen)
                        return false;
                    headerSeen = true;
                    if (line.Split(' ') is ["JOB", var g, var p] && int.TryParse(g, out var group) && int.TryParse(p, out var pid))
                    {
                        onJob!(pid, group);
                        return true;
                    }
                    return false;
                }
                // Stdout and stderr are drained on separate tasks at the same time, so a full
                // buffer on one cannot stall the other. Only stdout passes through the header
                // interceptor, and both feed the same live callback.
                var readOut = Task.Run(() => Pump(cmd.OutputStream, stdout, Header, live));
                var readErr = Task.Run(() => Pump(cmd.ExtendedOutputStream, stderr, null, live));

                // Same cancellation poll as RunCommandAsync but every 50 ms; no CommandTimeout is
                // assigned to this command.
                while (!result.IsCompleted)
                {
                    if (ct.IsCancellationRequested)
                    {
                        try { cmd.CancelAsync(); } catch (SshException) { }
                        break;
                    }
                    Thread.Sleep(50);
                }
                // The exception that a cancelled run raises is swallowed here. An SshException is
                // swallowed only when cancellation was requested; otherwise it propagates.
                try { cmd.EndExecute(result); }
                catch (OperationCanceledException) { }
                catch (SshException) when (ct.IsCancellationRequested) { }
                // Waits up to five seconds for both readers, so the last lines are in the builders
                // before they are turned into strings.
                Task.WaitAll([readOut, readErr], TimeSpan.FromSeconds(5));

                // TimedOut is always false for scripts.
                return new CommandOutcome(cmd.ExitStatus, stdout.ToString(), stderr.ToString(), false, cmd.ExitSignal);
            }
            finally
            {
                // Runs even when execution threw, and a failed delete is ignored so it cannot
                // replace the real result or exception.
                try { client.RunCommand("rm -f " + ShellQuote(remote)); } catch (SshException) { }
            }
        });

        // Cancellation is checked before the exit code, so a script stopped by cancelling is
        // reported as cancelled, not as failed.
        if (ct.IsCancellationRequested)
            throw new OperationCanceledException(ct);
        // Unlike RunCommandAsync, a non-zero exit throws, carrying up to the last four stderr
        // pieces joined by spaces. Stderr "a\nb\nc\nd\ne\n" splits into a, b, c, d, e and an empty
        // piece; the last four are c, d, e and the empty piece, trimmed to "c d e".
        if (outcome.ExitCode is { } code && code != 0)
            throw new Exception($"Script failed (exit {code}).{(outcome.StdErr.Length > 0
                ? $" Last lines: {string.Join(' ', outcome.StdErr.Split('\n').TakeLast(4)).Trim()}" : "")}");

        return outcome;
    }

    /// <summary>
    /// Reads whole lines until the stream ends, and leaveOpen leaves the stream to the command's
    /// own disposal. A line the interceptor accepts is neither stored nor passed to live.
    /// </summary>
    static void Pump(Stream stream, StringBuilder sink, Func<string, bool>? intercept, Action<string>? live)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
        while (reader.ReadLine() is { } line)
        {
            if (intercept?.Invoke(line) == true)
                continue;
            sink.AppendLine(line);
            live?.Invoke(line);
        }
    }

    /// <summary>Send <paramref name="signal"/> (TERM/KILL/STOP/CONT) to a running <c>setsid bash</c> helper's
    /// whole process group — the interrupt half of a script's cancel/pause. <paramref name="group"/>
    /// and <paramref name="pid"/> are the header the helper shipped ("JOB &lt;group&gt; &lt;pid&gt;"). Runs on its
    /// own exec channel, so it can reach the helper while <see cref="RunScriptAsync"/> is still blocked waiting
    /// on it. Best-effort by design: a job that finished in the meantime is "No such process".</summary>
    public static async Task<bool> SignalJobAsync(ServerEntry server, AppSettings settings, int pid, int group, string signal, bool sudo)
    {
        // The signal name is inserted unquoted into a shell command, so anything other than ASCII
        // letters and digits returns false before connecting.
        if (string.IsNullOrEmpty(signal) || !signal.All(char.IsAsciiLetterOrDigit))
            return false;

        return await Task.Run(() =>
        {
            using var client = new SshClient(BuildConnectionInfo(server, settings));
            client.Connect();
            // kill with a negative number targets the whole process group, and the PID is named as
            // well. Stderr is discarded, so a job that already ended just gives a non-zero status;
            // with sudo a privileged kill runs only if the first one fails. Example: STOP for
            // group and pid 4321 runs kill -STOP -4321 4321.
            using var cmd = client.CreateCommand($"kill -{signal} -{group} {pid} 2>/dev/null{(sudo ? $" || sudo kill -{signal} -{group} {pid}" : "")}");
            // The connect timeout doubles as the limit for the kill, and true means the last kill
            // that ran exited 0.
            cmd.CommandTimeout = TimeSpan.FromSeconds(settings.ConnectTimeoutSeconds);
            cmd.Execute();
            return cmd.ExitStatus == 0;
        });
    }

    public static async Task<UploadStats> UploadAsync(ServerEntry server, AppSettings settings, IReadOnlyList<TransferItem> items,
        string remoteRoot, UploadOptions options, ConcurrentDictionary<string, string>? localHashes, Action<string> report,
        CancellationToken ct, Action<UploadStep>? step = null)
    {
        // The root is normalized once and every remote path below is built from it with
        // CombineRemote. A blank destination is rejected before any connection.
        remoteRoot = NormalizeRemote(remoteRoot);
        if (remoteRoot.Length == 0)
            throw new ArgumentException("Destination path is empty.");

        await AuthCache.PreauthorizeAsync(server, settings, ct);
        // One Counters instance is passed through every directory and file call and becomes the
        // returned UploadStats.
        var counters = new Counters();
        await Task.Run(() =>
        {
            using var client = new SftpClient(BuildConnectionInfo(server, settings));
            client.Connect();

            // Steps fire in the order Connect, Mkdir, Finish; Finish is not reached when an item
            // throws or the run is cancelled.
            step?.Invoke(UploadStep.Connect);
            AppLog.Write($"upload {items.Count} item(s) → {remoteRoot}"
                + $" (overwrite {options.Overwrite}, timestamps {options.Timestamps}, checksums {options.Checksum})");
            step?.Invoke(UploadStep.Mkdir);
            // The destination root is created before any item is sent.
            CreateRemoteDirectory(client, remoteRoot);
            // Ordinal set handed to every upload call and then to RemovePruned, so pruning works
            // from what this run recorded.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Bundles the options with the hash dictionary. When a caller reuses one dictionary
            // for several servers, each local file is read at most once for hashing.
            var scan = new Scan(options, localHashes);

            foreach (var item in items)
            {
                // Cancellation is checked between top-level items; the helpers also receive the
                // token.
                ct.ThrowIfCancellationRequested();
                // Each item is placed directly under the root by its Name; files also pass their
                // local file name.
                var sent = item.IsDirectory
                    ? UploadDirectory(client, item.Path, CombineRemote(remoteRoot, item.Name), scan, seen, counters, report, ct)
                    : UploadFile(client, item.Path, CombineRemote(remoteRoot, item.Name), scan, seen, counters, Path.GetFileName(item.Path), report, ct);
                AppLog.Write($"item {item.Name}: {sent} sent");
            }

            if (options.Remove)
                // Only on a completely clean run — every file present locally was seen this run.
                // Also skips when the sender shipped 0 files (empty/stale local dir) so the
                // remote is never wiped because the local view happened to be wrong.
                if (counters.Skipped == 0 && counters.Files > 0)
                    RemovePruned(client, remoteRoot, seen, report, ct);
                else
                    AppLog.Write($"remove-pruned: skipped deletion ({counters.Skipped} files skipped, {counters.Files} sent)");
            step?.Invoke(UploadStep.Finish);
        });
        return new UploadStats(counters.Files, counters.Skipped, counters.UpToDate, counters.Dirs, counters.Bytes, counters.Uploaded);
    }

    /// <summary>One directory level over an SFTP connection.</summary>
    public static async Task<IReadOnlyList<RemoteEntry>> ListDirectoryAsync(ServerEntry server, AppSettings settings,
        string path, CancellationToken ct)
    {
        await AuthCache.PreauthorizeAsync(server, settings, ct);
        return await Task.Run(() =>
        {
            using var client = new SftpClient(BuildConnectionInfo(server, settings));
            client.Connect();
            var dir = NormalizeRemote(path);
            // A missing path becomes DirectoryNotFoundException instead of a lower-level SFTP
            // error.
            if (!client.Exists(dir))
                throw new DirectoryNotFoundException($"Path does not exist: {dir}");
            // Drops the . and .. entries and reports size 0 for directories. Directories sort
            // first, because true orders before false under descending order, and entries are then
            // sorted by name ignoring case.
            return client.ListDirectory(dir)
                .Where(e => e.Name is not "." and not "..")
                .Select(e => new RemoteEntry(e.Name, e.IsDirectory, e.IsDirectory ? 0 : e.Attributes.Size,
                    e.LastWriteTimeUtc, e.Attributes.LastAccessTimeUtc, PermissionBits(e.Attributes)))
                .OrderByDescending(e => e.IsDirectory)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        });
    }

    /// <summary>
    /// Packs the nine rwx flags into a Unix mode number with owner in the highest three bits. Owner
    /// read and write plus group and others read give 0x100 | 0x80 | 0x20 | 0x4 = 0x1A4, which is
    /// octal 644.
    /// </summary>
    static int PermissionBits(SftpFileAttributes a) =>
        (a.OwnerCanRead ? 0x100 : 0) | (a.OwnerCanWrite ? 0x80 : 0) | (a.OwnerCanExecute ? 0x40 : 0)
        | (a.GroupCanRead ? 0x20 : 0) | (a.GroupCanWrite ? 0x10 : 0) | (a.GroupCanExecute ? 0x8 : 0)
        | (a.OthersCanRead ? 0x4 : 0) | (a.OthersCanWrite ? 0x2 : 0) | (a.OthersCanExecute ? 0x1 : 0);

    public static async Task CreateRemoteDirectoryAsync(ServerEntry server, AppSettings settings, string path, CancellationToken ct)
    {
        await AuthCache.PreauthorizeAsync(server, settings, ct);
        await Task.Run(() =>
        {
            using var client = new SftpClient(BuildConnectionInfo(server, settings));
            client.Connect();
            CreateRemoteDirectory(client, path);
        });
    }

    /// <summary>Ask the server which authentication methods it allows, by attempting the <c>none</c> method
    /// (no credentials are sent).</summary>
    public static async Task<IReadOnlyList<string>> ProbeAllowedAuthenticationsAsync(ServerEntry server, AppSettings settings, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            // The none method sends only the user name, and the server's refusal lists the methods
            // it accepts, which SSH.NET keeps on the method object.
            var none = new NoneAuthenticationMethod(server.Username);
            var info = new ConnectionInfo(server.Host, server.Port, server.Username, none)
            {
                Timeout = TimeSpan.FromSeconds(settings.ConnectTimeoutSeconds),
            };
            using var client = new SshClient(info);
            try { client.Connect(); }
            catch (SshAuthenticationException)
            {
                // The rejection is expected; the method then reports what the server offers.
            }
            // An empty list comes back when the server named no methods. The cast gives both arms
            // of the conditional one type; network errors are not caught and propagate.
            return (IReadOnlyList<string>)(none.AllowedAuthentications is { Length: > 0 } methods ? methods : []);
        }, ct);
    }

    /// <summary>Best-effort <see cref="ProbeAllowedAuthenticationsAsync"/>: a failure yields no allowed methods.</summary>
    public static async Task<IReadOnlyList<string>> TryProbeAuthMethodsAsync(ServerEntry server, AppSettings settings)
    {
        // Any exception, including connection failures, becomes an empty list.
        try { return await ProbeAllowedAuthenticationsAsync(server, settings, CancellationToken.None); }
        catch { return []; }
    }

    /// <summary>User-facing reason for a failed operation.</summary>
    public static string Describe(Exception ex, ServerEntry server) => ex switch
    {
        SshAuthenticationException => $"Authentication failed for {server.Username}@{server.Host}.",
        SshOperationTimeoutException => $"{server.Host} did not respond in time.",
        SshConnectionException => $"Connection to {server.Host}:{server.Port} was lost: {ex.Message}",
        SocketException => $"Cannot reach {server.Host}:{server.Port}: {ex.Message}",
        _ => ex.Message,
    };

    /// <summary>Forward slashes, no doubled separators and no trailing slash (except for the root).</summary>
    public static string NormalizeRemote(string path)
    {
        // Null becomes empty, backslashes become slashes, and doubled slashes are collapsed until
        // none remain. "/srv//data\logs/" becomes "/srv/data/logs", while "/" and "//" both end as
        // "/".
        var normalized = (path ?? "").Trim().Replace('\\', '/');
        while (normalized.Contains("//"))
            normalized = normalized.Replace("//", "/");
        return normalized.Length > 1 ? normalized.TrimEnd('/') : normalized;
    }

    /// <summary>
    /// Avoids a double slash under the root: ("/", "a") gives "/a" and ("/x", "a") gives "/x/a".
    /// </summary>
    public static string CombineRemote(string basePath, string name) => basePath.EndsWith('/') ? basePath + name : $"{basePath}/{name}";

    /// <summary>
    /// No slash means no parent (empty string), and a slash only at the start means the root.
    /// "/a/b" gives "/a", "/a" gives "/", and "a" gives "".
    /// </summary>
    public static string ParentRemote(string path)
    {
        var normalized = NormalizeRemote(path);
        var cut = normalized.LastIndexOf('/');
        return cut < 0 ? "" : cut == 0 ? "/" : normalized[..cut];
    }

    /// <summary>Hash uploaded files on the server and compare with the local hashes. Returns how many were checked.</summary>
    public static Task<int> VerifyChecksumsAsync(ServerEntry server, AppSettings settings, IReadOnlyList<UploadedFile> files,
        ConcurrentDictionary<string, string> localHashes, Action<string> report, CancellationToken ct)
        => Task.Run(() =>
        {
            // One exec connection serves every batch.
            using var client = new SshClient(BuildConnectionInfo(server, settings));
            client.Connect();

            var verified = 0;
            var bad = new List<string>();
            // Remote hashing runs one sha256sum call per batch of Constants.ChecksumBatchSize
            // paths, each path shell-quoted.
            foreach (var chunk in files.Chunk(Constants.ChecksumBatchSize))
            {
                ct.ThrowIfCancellationRequested();
                using var cmd = client.CreateCommand("sha256sum -- " + string.Join(' ', chunk.Select(f => ShellQuote(f.RemotePath))));
                cmd.Execute();
                var remoteSums = new Dictionary<string, string>(StringComparer.Ordinal);
                // Each output line is a digest, a two-character separator and the path; the text
                // after the separator becomes the key. A file that produced no line is missing
                // from the map and is treated as a mismatch below.
                foreach (var line in cmd.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var sum = line.Split(' ')[0];
                    if (line.Length > sum.Length + 2)
                        remoteSums[line[(sum.Length + 2)..]] = sum;
                }

                foreach (var file in chunk)
                {
                    // Uses the cached hash if an earlier step filled it; otherwise the file is
                    // read now. The format is the same lowercase hex as Scan.LocalHash.
                    var local = localHashes.GetOrAdd(file.LocalPath, p => { using var stream = File.OpenRead(p); return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(); });
                    // Counts every compared file, matched or not.
                    verified++;
                    // A path with no remote digest, or a different one, is recorded as bad.
                    if (!remoteSums.TryGetValue(file.RemotePath, out var remote) || !string.Equals(remote, local, StringComparison.OrdinalIgnoreCase))
                        bad.Add(file.RemotePath);
                }
                report($"Verified {verified} of {files.Count} file(s)…");
            }

            AppLog.Write($"verify: {verified}/{files.Count} files checked");
            // All batches finish before failing, and the message lists at most the first ten bad
            // paths.
            if (bad.Count > 0)
                throw new Exception($"Checksum verification failed for {bad.Count} of {files.Count} file(s):{Environment.NewLine}"
                    + $"{string.Join(Environment.NewLine, bad.Take(10))}{Environment.NewLine}"
                    + "Re-run the upload to retry just these files.");
            return verified;
        });

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'', so it's becomes
    /// 'it'\''s'.
    /// </summary>
    public static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Context handed to the per-file and per-directory upload calls: the options plus the optional
    /// hash dictionary.
    /// </summary>
    private sealed class Scan(UploadOptions options, ConcurrentDictionary<string, string>? localHashes = null)
    {
        public UploadOptions Options { get; } = options;

        public IReadOnlyDictionary<string, string> RemoteHashes { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Hashes are lowercase hex SHA-256, computed once per path and cached. Asking without a
        /// cache throws InvalidOperationException instead of returning null.
        /// </summary>
        public string? LocalHash(string path)
            => localHashes is null
                ? throw new InvalidOperationException("This scan was created without a SHA-256 cache.")
                : localHashes.GetOrAdd(path, p => { using var stream = File.OpenRead(p); return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(); });
    }

    /// <summary>
    /// Mutable tallies filled while one UploadAsync run walks its items; Uploaded becomes
    /// UploadStats.Files.
    /// </summary>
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
