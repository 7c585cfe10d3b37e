/*
 * Checks a remote manifest for a newer version, downloads the release zip into the temp folder,
 * unpacks it, copies the application subfolder into a stage folder, and writes a PowerShell helper
 * script and a version marker there. All state is static and shared: Available holds the release
 * found by the last successful check, StagedVersion the version staged during this process, and
 * StagedReady is derived from files on disk. The expected order is CheckAsync, then
 * DownloadAndStageAsync with the returned release, then ApplyAndRestart. That last call starts the
 * helper and shuts the app down, so the helper can copy the staged files over the binary folder
 * once the process is gone.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MultiServerSync.Services;

/// <summary>
/// The in-app updater: compares versions against manifest.json on torvelio.dev, downloads the package,
/// unpacks it into a staging area and hands the actual file replacement over to a detached helper script
/// once the app has exited. The running app never overwrites its own files.
/// </summary>
public static class UpdateService
{
    public const string SiteUrl = "https://torvelio.dev";
    public const string PageUrl = "https://torvelio.dev/multiserversync/";
    public const string ManifestUrl = SiteUrl + "/data/multiserversync/manifest.json";
    public const string PackageUrl = SiteUrl + "/data/multiserversync/multiserversync.zip";

    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes. DownloadAsync checks this both against the announced
    /// Content-Length and against the bytes actually read.
    /// </summary>
    private const long AutomaticUpdateDownloadMaximumBytes = 512L * 1024 * 1024;

    /// <summary>
    /// One client is shared by every request. The user agent carries the running app version.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        DefaultRequestHeaders = { { "User-Agent", $"MultiServerSync/{AppInfo.Version} (+{SiteUrl})" } },
        Timeout = TimeSpan.FromMinutes(15),
    };

    /// <summary>
    /// Null when no check has completed, when the manifest has no version, or when its version is
    /// not newer. AvailableChanged fires after every completed check, even when the value did not
    /// change.
    /// </summary>
    public static RemoteRelease? Available { get; private set; }
    public static event Action? AvailableChanged;

    /// <summary>A new version is unpacked and ready to be applied on next launch.</summary>
    public static bool StagedReady =>
        File.Exists(StagePaths.MarkerFile) && File.Exists(StagePaths.HelperScript);

    /// <summary>
    /// Set only by a successful DownloadAndStageAsync in this process and cleared by DropStaged. It
    /// is not read back from the marker file, so after a restart it is empty even while StagedReady
    /// is true.
    /// </summary>
    public static string StagedVersion { get; private set; } = "";

    /// <summary>Fetches manifest.json. Sets <see cref="Available"/> when a newer version exists.</summary>
    public static async Task<RemoteRelease?> CheckAsync(IProgress<UpdateProgress>? progress = null, CancellationToken token = default)
    {
        progress?.Report(new UpdateProgress("Anwendungsdaten werden abgefragt …", Busy: true));

        // A network, HTTP status or JSON failure propagates from here. In that case Available
        // stays as it was, AvailableChanged is not raised, and the last progress report still says
        // busy.
        var release = await FetchManifestAsync(token);

        Available = string.IsNullOrWhiteSpace(release.Version) || !IsNewer(release.Version, AppInfo.Version)
            ? null
            : release;
        AvailableChanged?.Invoke();
        progress?.Report(new UpdateProgress("", Busy: false));
        return Available;
    }

    public static async Task CheckOnStartupAsync()
    {
        // Every exception is swallowed, so a failed check at startup leaves Available at its
        // earlier value.
        try { await CheckAsync(); } catch { }
    }

    public static bool IsNewer(string remote, string local)
    {
        // Surrounding spaces and any leading v or V are removed before Version.TryParse, which
        // needs at least major.minor. Example: "v2.1.0" against "2.0.9" gives true. "2" cannot be
        // parsed, so the result is false, as it is for equal versions.
        static Version? Parse(string value) =>
            Version.TryParse(value.Trim().TrimStart('v', 'V'), out var v) ? v : null;
        var r = Parse(remote);
        var l = Parse(local);
        return r is not null && l is not null && r > l;
    }

    /// <summary>Downloads the release package, unpacks it, validates every file path and writes the helper
    /// script. Only a successful download and unpack replaces an older staged package; a failure before
    /// that keeps it.</summary>
    public static async Task<string> DownloadAndStageAsync(RemoteRelease release, IProgress<UpdateProgress>? progress,
        CancellationToken token = default)
    {
        if (release is null) throw new ArgumentNullException(nameof(release));

        // The package always comes from PackageUrl; the release only supplies the version used in
        // these temp names and in the marker. Leftovers from an earlier attempt at the same
        // version are removed first, so the extraction starts from an empty folder.
        var zipPath = Path.Combine(AppEnv.TempRoot, $"update-{release.Version}.zip");
        var unpackedDir = Path.Combine(AppEnv.TempRoot, $"update-{release.Version}");
        AppEnv.DeleteQuietly(zipPath);
        AppEnv.DeleteFolderQuietly(unpackedDir, out _);

        // Marks the point after which the previous stage folder is deleted. A failure before it
        // only clears the temp folder and keeps any earlier staged update. A failure after it
        // discards the stage completely, so a half-copied payload is never left looking ready.
        var replacing = false;
        try
        {
            progress?.Report(new UpdateProgress("Update wird heruntergeladen …", Busy: true));

            await DownloadAsync(PackageUrl, zipPath, progress, token);

            // Unpacking and copying run on a worker thread, and the lambda's result becomes
            // StagedVersion only when every step has finished.
            var stagedVersion = await Task.Run(() =>
            {
                progress?.Report(new UpdateProgress("Paket wird entpackt …", Busy: true));
                var unpackedFull = Path.GetFullPath(unpackedDir);
                // The trailing separator stops a sibling folder such as update-1.2x from passing
                // the prefix test for update-1.2.
                var unpackedPrefix = unpackedFull.EndsWith(Path.DirectorySeparatorChar)
                    ? unpackedFull
                    : unpackedFull + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(unpackedFull);

                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    // Every entry is checked before anything is written. An entry such as
                    // "../x.dll", whose combined path resolves outside the folder, aborts the
                    // whole extraction. Entries with an empty Name are folder entries and carry no
                    // data.
                    foreach (var entry in archive.Entries)
                    {
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        var destination = Path.GetFullPath(Path.Combine(unpackedFull, entry.FullName));
                        if (!destination.StartsWith(unpackedPrefix, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException($"Blocked an unsafe update path: {entry.FullName}");
                    }
                    archive.ExtractToDirectory(unpackedFull, overwriteFiles: true);
                }
                // Cancellation is checked between steps here, not inside the extraction call
                // itself.
                token.ThrowIfCancellationRequested();

                progress?.Report(new UpdateProgress("Update wird vorbereitet …", Busy: true));
                replacing = true;
                // From here on the old stage is gone, and the rest of the lambda rebuilds it from
                // the new package.
                if (Directory.Exists(StagePaths.Root)) Directory.Delete(StagePaths.Root, recursive: true);
                Directory.CreateDirectory(StagePaths.PayloadRoot);

                // Only the subtree found by FindPayloadRoot is staged; any other files in the
                // package stay in the temp folder.
                var payload = Path.Combine(unpackedFull, FindPayloadRoot(unpackedFull));
                // Each relative path is cut from the full path after this prefix, e.g.
                // "<payload>\lang\de.json" gives "lang\de.json". Sorting case-insensitively gives
                // a fixed copy order.
                var payloadPrefix = Path.GetFullPath(payload).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var payloadFiles = Directory.EnumerateFiles(payload, "*", SearchOption.AllDirectories)
                    .Select(path => new { Source = path, Relative = Path.GetFullPath(path).Substring(payloadPrefix.Length) })
                    .OrderBy(item => item.Relative, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                foreach (var item in payloadFiles)
                {
                    token.ThrowIfCancellationRequested();
                    var destination = Path.GetFullPath(Path.Combine(StagePaths.PayloadRoot, item.Relative));
                    // Each copy target is checked again against the resolved stage payload root,
                    // with a trailing separator, before its folder is created.
                    if (!destination.StartsWith(Path.GetFullPath(StagePaths.PayloadRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"Blocked an unsafe update payload path: {item.Relative}");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(item.Source, destination, overwrite: true);
                }

                progress?.Report(new UpdateProgress("Update-Helfer wird vorbereitet …", Busy: true));
                File.WriteAllText(StagePaths.HelperScript, HelperScript(), Encoding.UTF8);

                progress?.Report(new UpdateProgress("Version wird abgeglichen …", Busy: true));
                // The marker is written last, after the payload and the helper script. StagedReady
                // needs both the marker and the helper, so it turns true only once the stage is
                // complete.
                File.WriteAllText(StagePaths.MarkerFile, JsonSerializer.Serialize(
                    new
                    {
                        version = release.Version,
                        stagedAt = DateTime.UtcNow,
                    },
                    new JsonSerializerOptions { WriteIndented = true }));
                return release.Version;
            }, token);
            StagedVersion = stagedVersion;

            progress?.Report(new UpdateProgress("Update wird für den Neustart vorbereitet …", Busy: true));
            // The return value is the downloaded zip's path. The zip stays in the temp folder
            // until ClearTemp or DropStaged empties it.
            return zipPath;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and every other failure clean up the same way and are rethrown
            // unchanged.
            if (replacing) DropStaged(); else ClearTemp();
            throw;
        }
        catch
        {
            if (replacing) DropStaged(); else ClearTemp();
            throw;
        }
    }

    /// <summary>
    /// Apply the already staged update and restart.
    /// Runs the helper detached, then closes the app so the files can be replaced.
    /// </summary>
    public static void ApplyAndRestart()
    {
        // Relies only on the files that DownloadAndStageAsync left on disk, which may come from an
        // earlier session.
        if (!StagedReady)
            throw new InvalidOperationException("No staged update is available.");

        StartHelper();
        // Shutting down lets this process exit, which ends the helper's wait on its id. When no
        // WPF application is running, nothing shuts down here.
        System.Windows.Application.Current?.Shutdown();
    }

    /// <summary>Discards a downloaded update and removes any temporary unzip folders.</summary>
    public static void DropStaged()
    {
        // The stage folder delete swallows its own errors, so DropStaged also works after a
        // partial stage. Unlike ClearTemp, it also removes the marker and scheduled files and
        // resets StagedVersion.
        if (Directory.Exists(StagePaths.Root))
            try { Directory.Delete(StagePaths.Root, recursive: true); } catch { }
        AppEnv.DeleteQuietly(StagePaths.MarkerFile);
        AppEnv.DeleteQuietly(StagePaths.ScheduledFile);
        StagedVersion = "";
        AppEnv.ClearFolder(AppEnv.TempRoot);
    }

    /// <summary>Deletes leftover zip/unzip folders from the temp folder (keeps a staged update payload).</summary>
    public static void ClearTemp()
    {
        AppEnv.ClearFolder(AppEnv.TempRoot);
    }

    // --- private -------------------------------------------------------------

    private static async Task<RemoteRelease> FetchManifestAsync(CancellationToken token)
    {
        // A non-success status throws from EnsureSuccessStatusCode. The body is read with
        // case-insensitive property names, and a JSON null becomes an InvalidOperationException.
        using var response = await HttpClient.GetAsync(ManifestUrl, token);
        response.EnsureSuccessStatusCode();
        var raw = await response.Content.ReadAsStringAsync(token);

        return JsonSerializer.Deserialize<RemoteRelease>(raw,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("manifest.json could not be read.");
    }

    private static async Task DownloadAsync(string url, string target, IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        // ResponseHeadersRead returns once the headers arrive, so the size limit can be checked
        // against Content-Length before the body is read.
        using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // -1 stands for an unknown length. The running count is then the only limit, the percent
        // stays 0, and the completeness check at the end is skipped.
        var total = response.Content.Headers.ContentLength ?? -1;
        if (total > AutomaticUpdateDownloadMaximumBytes)
            throw new InvalidOperationException("The update package is larger than the 512 MiB safety limit.");

        await using var source = await response.Content.ReadAsStreamAsync(token);
        await using var file = File.Create(target);
        var buffer = new byte[81_920];
        long done = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, token);
            if (read == 0) break;
            // Example: with 510 MiB written, an 80 KiB read still passes, but a stream that keeps
            // going past 512 MiB throws here before the excess bytes are written.
            if (done + read > AutomaticUpdateDownloadMaximumBytes) throw new IOException("The update package is larger than the 512 MiB safety limit.");
            await file.WriteAsync(buffer.AsMemory(0, read), token);
            done += read;
            // Example: 40 MiB of a 160 MiB package reports 25 percent, with the received and total
            // megabytes shown to one decimal.
            var percent = total > 0 ? (int)(done * 100 / total) : 0;
            var mb = total > 0
                ? $"{done / 1_048_576.0:N1} / {total / 1_048_576.0:N1} MB"
                : $"{done / 1_048_576.0:N1} MB";
            progress?.Report(new UpdateProgress($"Update wird heruntergeladen … {mb}", percent, ""));
        }
        // A body shorter or longer than the announced length throws. The partial zip in the temp
        // folder is then cleared by the caller's cleanup.
        if (total >= 0 && done != total) throw new IOException($"The update package is incomplete: {done} of {total} bytes were received.");
    }

    /// <summary>
    /// Returns the first folder named after the app id, in enumeration order, whose relative path
    /// ends in /src/&lt;app id&gt;. Backslashes are turned into slashes so the test also works with
    /// Windows separators. At least one folder must sit above src: "pkg/src/&lt;id&gt;" matches, a
    /// top-level "src/&lt;id&gt;" does not, and a package with no match throws.
    /// </summary>
    private static string FindPayloadRoot(string unpacked)
    {
        // Package shape: <root folder>/src/<app id>/.
        foreach (var directory in Directory.EnumerateDirectories(unpacked, AppInfo.AppId, SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(unpacked, directory).Replace('\\', '/');
            if (relative.EndsWith("/src/" + AppInfo.AppId, StringComparison.OrdinalIgnoreCase))
                return relative;
        }
        throw new InvalidDataException($"Update package does not contain src/{AppInfo.AppId}.");
    }

    private static void StartHelper()
    {
        // The argument order must match the script's param block: parent process id, staged
        // payload folder, binary folder, executable name, and stage root for the failure note.
        // ArgumentList quotes each value on its own, so paths with spaces arrive intact, and the
        // execution policy is bypassed for this one PowerShell process only.
        var startInfo = new ProcessStartInfo
        {
            FileName = AppEnv.PowerShellExe,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in new[]
                 {
                     "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", StagePaths.HelperScript,
                     Environment.ProcessId.ToString(), StagePaths.PayloadRoot, AppEnv.BinaryFolder,
                     AppInfo.BinaryName, StagePaths.Update,
                 })
            startInfo.ArgumentList.Add(argument);
        // The started process is neither awaited nor kept. The helper waits for this process id
        // itself, so it keeps running while the app exits.
        Process.Start(startInfo);
    }

    // The embedded helper: waits for this process to exit, copies the staged payload over the binary
    // folder and restarts the app. On failure it writes helperfailed.txt into the stage folder.
    // PowerShell 5.1 -File parses a BOM-less script file as ANSI, so the script below must stay
    // ASCII-only: it is written as UTF-8 with BOM by DownloadAndStageAsync.
    private static string HelperScript() => """
        param(
            [int]$ParentPid,
            [string]$PayloadDir,
            [string]$BinaryDir,
            [string]$BinaryName,
            [string]$StageRoot
        )

        try {
        Wait-Process -Id $ParentPid -ErrorAction SilentlyContinue
        $files = @()
        Get-ChildItem -Recurse -File $PayloadDir | ForEach-Object {
            $files += [pscustomobject]@{ Source = $_.FullName; Relative = $_.FullName.Substring($PayloadDir.Length + 1) }
        }
        if ($files.Count -eq 0) { throw [System.IO.InvalidDataException]::new("Update payload contains no files.") }
        if (!(Test-Path $BinaryDir) -or ((Resolve-Path -LiteralPath $BinaryDir).Path -eq [System.IO.Path]::GetPathRoot((Resolve-Path -LiteralPath $BinaryDir).Path))) { throw [System.IO.DirectoryNotFoundException]::new("Update target is missing or unsafe: " + $BinaryDir) }
        $targetRoot = (Resolve-Path -LiteralPath $BinaryDir).Path
        foreach ($file in $files) {
            $destination = Join-Path $targetRoot $file.Relative
            $target = Split-Path -Parent $destination
            $fullTarget = [System.IO.Path]::GetFullPath($target)
            if ((Split-Path -Leaf $fullTarget).Equals(".git", [System.StringComparison]::OrdinalIgnoreCase) -or ![System.IO.Path]::GetFullPath($destination).StartsWith($targetRoot.TrimEnd([char[]]@([char]'\', [char]'/')) + [System.IO.Path]::DirectorySeparatorChar, [System.StringComparison]::OrdinalIgnoreCase)) { throw [System.IO.InvalidDataException]::new("Blocked an unsafe update target: " + $file.Relative) }
            if (!(Test-Path $target)) { New-Item -ItemType Directory -Force $target | Out-Null }
            # A reparse point at the target is removed first so the copy replaces the link
            # instead of writing through it.
            $old = Join-Path $targetRoot $file.Relative
            if ((Test-Path $old) -and ((Get-Item -LiteralPath $old).Attributes -band [System.IO.FileAttributes]::ReparsePoint)) {
                (Get-Item -LiteralPath $old).Delete()
            }
            Copy-Item -Force $file.Source $old
        }

        if ($BinaryName) {
            Start-Process (Join-Path $targetRoot $BinaryName)
        }
        }
        catch {
            Set-Content -LiteralPath (Join-Path $StageRoot "helperfailed.txt") -Value @(("Reason" + ": " + $_.ToString()), ("Position" + ": " + $_.InvocationInfo.PositionMessage)) -Encoding UTF8
            exit 1
        }
        """;
}
