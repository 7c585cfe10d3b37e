/*
 * Upload steps from connecting to copying; numbering starts at one.
 */
namespace MultiServerSync.Services;

public enum UploadStep
{
    Connecting = 1,
    CheckingHashes = 2,
    CheckingDates = 3,
    Copying = 4,
}
