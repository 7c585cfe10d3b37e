namespace MultiServerSync.Services;

// One parsed `ls -la` row.
public sealed record RemoteEntry(
    string Name, string FullPath, bool IsDirectory, long Length, DateTime Modified);
