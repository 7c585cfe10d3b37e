using MultiServerSync.Models;

namespace MultiServerSync.Tests;

/// <summary>The local OpenSSH server that tests/run starts, read from its environment variables.</summary>
internal static class TestServer
{
    public static ServerEntry Entry(string? password = null) => new()
    {
        Name = "local",
        Host = Environment.GetEnvironmentVariable("MSYNC_TEST_HOST") ?? "127.0.0.1",
        Port = int.Parse(Environment.GetEnvironmentVariable("MSYNC_TEST_PORT") ?? "2222"),
        User = Environment.GetEnvironmentVariable("MSYNC_TEST_USER") ?? "msynctest",
        Password = password ?? Environment.GetEnvironmentVariable("MSYNC_TEST_PASSWORD") ?? "",
    };

    public static AppSettings Settings() => new() { ConnectTimeoutSeconds = 10, CommandTimeoutSeconds = 60 };

    /// <summary>A fresh folder under the test user's home, as "~/name".</summary>
    public static string RemoteDir() => "~/t-" + Guid.NewGuid().ToString("N")[..12];

    public static string LocalDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "msync-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
