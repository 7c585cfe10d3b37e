namespace MultiServerSync.Models;

/// <summary>One file row in the saved workspace's Files list.</summary>
public sealed class SavedTransferItem
{
    public string Path { get; set; } = "";

    /// <summary>
    /// A row created without setting this flag counts as selected.
    /// </summary>
    public bool IsSelected { get; set; } = true;
}
