using System.IO.Pipes;
using System.Security.Principal;

namespace MultiServerSync.Launcher;

/// <summary>
/// The WiX boundary: detect existing plugin → elevated windowed install of the embedded
/// MSI (the service registration runs in the MSI's EXE phase, where elevation is honest) →
/// launch the service for this user. Every install writes an inspectable log under
/// AppData\MultiServerSync\install-logs. No port/path knobs ever reach settings.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Ending the session exits the process at once with code 4.
        Microsoft.Win32.SystemEvents.SessionEnding += (_, _) => Environment.Exit(4);

        bool uninstall = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)
                                    || a.Equals(UserInstall.UninstallArg, StringComparison.OrdinalIgnoreCase));
        bool quiet = args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase)
                                || a.Equals("/q", StringComparison.OrdinalIgnoreCase));

        // The same hive+server finalizer the MSI EXE phase runs — CLI parity without a running source.
        if (args.Length >= 3
            && args[0].Equals("/finalize-serversync", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(args[^1], out int finalizePort))
        {
            // Every argument between the verb and the trailing port is joined with spaces into the
            // id, so "/finalize-serversync My Server 8080" gives "My Server" and port 8080.
            string serverId = string.Join(' ', args[1..^1]);
            return UserInstall.FinalizeServerSync(serverId, finalizePort);
        }

        // Kiosk mode: a quiet install with no payload in the EXE is the Intune/MEM/SSM path —
        // it fetches the MSI online (pinned SHA-256). A quiet install without a server is refused.
        bool kiosk = quiet && !uninstall && Payload.Get() is null;
        // A quiet install with no embedded payload must download from the servers given; without any
        // servers it prints a message and returns 1. A quiet uninstall goes on to the uninstall below.
        if (kiosk)
        {
            var probeServers = ServerRegistry.Normalize(
                UserInstall.EffectiveServers(args.Where(a => a.StartsWith('/') is false)));
            if (probeServers.Length is 0) Console.WriteLine(Brand.ServersRequiredMessage);
            else
            {
                string cachedMsi = UserInstall.CachedPayload();
                int downloadPort = 0;
                // The cached package is tried first, then a fresh download; a port of 0 means that
                // attempt failed.
                if (cachedMsi.Length > 0)
                    downloadPort = CredentialHandoff.Download(probeServers, UserInstall.CachePort(cachedMsi));
                if (downloadPort == 0) downloadPort = CredentialHandoff.Download(probeServers);
                if (downloadPort != 0) return UserInstall.LaunchAfterInstall(downloadPort);
                Console.WriteLine($"{Brand.Display}: the download service is unreachable on your network. Connect and try again.");
            }
            return 1;
        }

        // With no servers given the default download is used; otherwise an unpinned server yields
        // port 0 instead of an error.
        int port = NoServersGiven(args)
            ? CredentialHandoff.Download()
            : TryUnpinnedProbe(args);

        var request = new UserInstall.Credentials(port);
        return uninstall
            ? UserInstall.Uninstall(request.RemovePlugin, request.RemoveUpdateFeed)
            : UserInstall.Install(request);
    }

    /// <summary>
    /// Arguments beginning with '/' are switches, so only the rest count as servers.
    /// </summary>
    private static bool NoServersGiven(string[] args)
        => UserInstall.EffectiveServers(args.Where(a => a.StartsWith('/') is false)).Length is 0;

    // The status probe is ADVISORY: a disabled/unpinned source must never error an install.
    private static int TryUnpinnedProbe(string[] args)
    {
        try { return CredentialHandoff.Download(UserInstall.EffectiveServers(args.Where(a => a.StartsWith('/') is false))); }
        catch (UnpinnedServerException) { return 0; }
    }
}
