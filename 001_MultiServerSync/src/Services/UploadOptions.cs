namespace MultiServerSync.Services;

// How an upload decides whether a file really needs sending
// again: overwrite, keep timestamps, and whether a file that
// matches by date or by fingerprint is left as it is.
public sealed record UploadOptions(
    bool Overwrite,
    bool PreserveTimestamps,
    bool MatchByDate,
    bool MatchByHash)
{
    /// <summary>
    /// True when either date or fingerprint is used to decide whether a file is sent again.
    /// </summary>
    public bool Matching => MatchByDate || MatchByHash;
}
