/*
 * Stages of an update check, from idle to ready or failure.
 */
namespace MultiServerSync.Services;

public enum UpdateStage
{
    Idle,
    Checking,
    Downloading,
    Unpacking,
    Staging,
    Ready,
    UpToDate,
    Failed,
    Cancelled,
}
