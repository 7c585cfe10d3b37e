namespace MultiServerSync.Services;

/// <summary>One update step report — <paramref name="Percent"/> of null is an
/// indeterminate bar (no byte counts to divide by, as with a build or the swap).</summary>
public sealed record UpdateProgress(UpdateStage Stage, string Text, double? Percent = null);

/// <summary>The current release, as the server's <c>release.json</c> describes it.</summary>
public sealed class RemoteRelease
{
    public required string Version { get; init; }
    public string? Built { get; init; }
    public string? PackageUrl { get; init; }

    public string Caption => string.IsNullOrEmpty(Built) ? Version : $"{Version}  ·  собрано {Built}";
}
