using MultiServerSync.Services;

namespace MultiServerSync.Tests;

public class SshServiceTests
{
    [Fact]
    public async Task CheckRunsUname()
    {
        var outcome = await SshService.RunCommandAsync(TestServer.Entry(), TestServer.Settings(), "uname -a", CancellationToken.None);
        Assert.Equal(0, outcome.ExitCode);
        Assert.StartsWith("Linux ", outcome.StdOut);
    }

    [Fact]
    public async Task ScriptStreamsLinesAndKeepsTheJobLineOut()
    {
        var live = new List<string>();
        (int Pid, int Group) job = default;
        // The CRLF line must come out as plain "one", with no stray carriage return.
        var outcome = await SshService.RunScriptAsync(TestServer.Entry(), TestServer.Settings(),
            "echo one\r\necho two\necho bad >&2\nexit 3", false, live.Add, CancellationToken.None,
            (pid, group) => job = (pid, group));
        Assert.Equal(3, outcome.ExitCode);
        // Standard output holds only the script's lines; whatever reports the job pid stays out of
        // it.
        Assert.Equal("one\ntwo\n", outcome.StdOut);
        Assert.Equal("bad\n", outcome.StdErr);
        // Only standard output lines are streamed live, not "bad".
        Assert.Equal(["one", "two"], live);
        Assert.True(job.Pid > 0);
        // The script leads its own process group, so the pid doubles as the group id.
        Assert.Equal(job.Pid, job.Group);
    }

    [Fact]
    public async Task CommandPastItsTimeoutEndsAsTimedOut()
    {
        var settings = TestServer.Settings();
        // A 1-second timeout against a 20-second sleep; ending within 15 seconds shows the command
        // was cut off.
        settings.CommandTimeoutSeconds = 1;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var outcome = await SshService.RunCommandAsync(TestServer.Entry(), settings, "sleep 20", CancellationToken.None);
        Assert.True(outcome.TimedOut);
        Assert.NotNull(outcome.Interruption);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), clock.Elapsed.ToString());
    }
}

public class SshServiceRemoteFilesTests
{
    [Fact]
    public async Task CreatesAndListsARemoteFolder()
    {
        var server = TestServer.Entry();
        var settings = TestServer.Settings();
        var dir = TestServer.RemoteDir();
        await SshService.CreateRemoteDirectoryAsync(server, settings, dir, CancellationToken.None);
        // The nested folder is made only after its parent exists.
        await SshService.CreateRemoteDirectoryAsync(server, settings, dir + "/inner", CancellationToken.None);

        var home = await SshService.ListDirectoryAsync(server, settings, "~", CancellationToken.None);
        // dir[2..] drops the "~/" to give the bare folder name.
        Assert.Contains(home, e => e.Name == dir[2..] && e.IsDirectory);
        var inside = await SshService.ListDirectoryAsync(server, settings, dir, CancellationToken.None);
        var entry = Assert.Single(inside);
        Assert.Equal("inner", entry.Name);
        // FullPath may carry an expanded home prefix, so only the tail from "/t-" is checked.
        Assert.EndsWith(dir[1..] + "/inner", entry.FullPath);
    }

    [Fact]
    public async Task RefusedLoginIsDescribedWithTheAllowedMethods()
    {
        var server = TestServer.Entry(password: "wrong");
        var settings = TestServer.Settings();
        var error = await Assert.ThrowsAsync<Renci.SshNet.Common.SshAuthenticationException>(
            () => SshService.RunCommandAsync(server, settings, "true", CancellationToken.None));
        Assert.Contains("не принял вход пользователя " + server.User, SshService.Describe(error, server));

        // The probe must still list the methods after a refused login; the test server allows
        // both.
        var methods = await SshService.TryProbeAuthMethodsAsync(server, settings);
        Assert.Contains("password", methods);
        Assert.Contains("keyboard-interactive", methods);
    }

    [Fact]
    public void DescribeNamesUnreachableTimeoutAndCancel()
    {
        var server = TestServer.Entry();
        Assert.Contains("недоступен", SshService.Describe(new System.Net.Sockets.SocketException(111), server));
        Assert.Contains("не ответил вовремя", SshService.Describe(new Renci.SshNet.Common.SshOperationTimeoutException(), server));
        Assert.Equal("Отменено.", SshService.Describe(new OperationCanceledException(), server));
        // An exception of no known kind passes its message through unchanged.
        Assert.Equal("other", SshService.Describe(new InvalidOperationException("other"), server));
    }

    [Fact]
    public void RemotePathsJoinAndSplit()
    {
        // A blank path means the home folder.
        Assert.Equal("~", SshService.NormalizeRemote("  "));
        Assert.Equal("/srv", SshService.NormalizeRemote("/srv"));
        // Joining onto an empty base goes under home, not the root.
        Assert.Equal("~/a", SshService.CombineRemote("", "a"));
        Assert.Equal("/a", SshService.CombineRemote("/", "a"));
        Assert.Equal("/srv/a", SshService.CombineRemote("/srv/", "a"));
        // The root is its own parent, and a trailing slash is ignored.
        Assert.Equal("/", SshService.ParentRemote("/"));
        Assert.Equal("/", SshService.ParentRemote("/srv"));
        Assert.Equal("/srv", SshService.ParentRemote("/srv/app/"));
        Assert.Equal("~", SshService.ParentRemote("~/a"));
        // POSIX quoting: close the quote, add an escaped quote, reopen.
        Assert.Equal("'it'\\''s'", SshService.ShellQuote("it's"));
    }
}
