using System.IO;
using System.IO.Pipes;
using System.Windows;

namespace MultiServerSync.Services;

/// <summary>
/// Keeps the app to a single running window. A tool like this is opened "to do
/// one thing", so a second launch should <i>add to</i> the existing window rather
/// than sprout a parallel one: the new process finds it via a named pipe and hands
/// it an open-a-tab signal, then exits.
///
/// The listener lives on the primary instance only. The race on first launch (two
/// instances racing to create the mutex) is acceptable for a personal tool — the
/// loser just bows out.
/// </summary>
public static class SingleInstance
{
    // Tab-shaped name, not a picker — a second launch spawns a new tab in the
    // running window rather than opening some selection UI.
    private const string NewTabMessage = "MultiServerSync.tab.new";

    // Per login session, like the lock: another user's running window is not ours to signal.
    private static readonly string PipeName = "MultiServerSync.SingleInstance." + System.Diagnostics.Process.GetCurrentProcess().SessionId;

    /// <summary>True when the app is the first instance (lock acquired). False
    /// signals the caller to bow out so the running instance can take it from here.</summary>
    public static bool TryBecomePrimary()
    {
        // createdNew is the whole point — it'll come back false if any other process
        // already holds the handle. Stays referenced for the rest of the process so
        // GC can never collect it (which would release the mutex
        // and let a later launch slip past us).
        LockMutex = new Mutex(initiallyOwned: true, LockName, out var createdNew);
        return createdNew;
    }

    /// <summary>
    /// Pings the primary instance via the pipe. Returns false if no listener is
    /// reachable.
    /// </summary>
    public static bool SignalNewTab(int attempts = 3)
    {
        // The connect probe gets its own short budget; TinyTimeout is comfortably
        // above a local named-pipe connect on real hardware.
        const int TinyTimeout = 500;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // Out here, not in a using wrapping the construction — if the connect
            // throws, the pipe is disposed explicitly before the retry creates a fresh one.
            var pipe = NewClientPipe();
            try
            {
                pipe.Connect(TinyTimeout);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine(NewTabMessage);
                return true;
            }
            catch
            {
                pipe.Dispose();
                Thread.Sleep(80 + 40 * attempt);  // tiny back-off; the listener may be mid-accept
            }
        }
        return false;
    }

    /// <summary>
    /// Listens for new-tab pings on a background thread; <paramref name="onNewTab"/>
    /// is invoked on the UI dispatcher for each one. The pipe runs until the
    /// process exits — no shutdown plumbing because the whole process is going down.
    /// </summary>
    public static void StartListener(Action onNewTab)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var server = NewServerPipe(PipeTransmissionMode.Message);
                    server.WaitForConnection();

                    using var reader = new StreamReader(server);
                    var message = reader.ReadLine();
                    if (message != NewTabMessage) continue;

                    Application.Current.Dispatcher.Invoke(onNewTab);
                }
                catch
                {
                    // The pipe broke, or the dispatcher is gone during shutdown —
                    // pause briefly and try again.
                    Thread.Sleep(200);
                }
            }
        })
        {
            IsBackground = true,
            Name = "SingleInstance-Pipe",
        }.Start();
    }

    private static Mutex? LockMutex;
    private const string LockName = "Local\\MultiServerSync.SingleInstance.v1";
    private static NamedPipeClientStream NewClientPipe() =>
        new(".", PipeName, PipeDirection.Out);

    private static NamedPipeServerStream NewServerPipe(PipeTransmissionMode transmissionMode) =>
        new(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
            transmissionMode);
}
