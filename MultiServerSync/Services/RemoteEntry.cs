/*
 * Immutable data for one entry: name, path, directory flag, size and modification time.
 */
namespace MultiServerSync.Services;

/// <summary>
/// As a positional record, two entries are equal only when all five values match.
/// </summary>
public sealed record RemoteEntry(string Name, string FullPath, bool IsDirectory, long Length, DateTime Modified);
