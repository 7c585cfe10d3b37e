/*
 * Snapshots a local file or folder for a transfer list. The constructor makes the path absolute,
 * and Refresh then reads name, kind, size and write time from disk through Set, so each changed
 * value raises its own notification.
 */
using MultiServerSync.Core;

namespace MultiServerSync.Models;

public sealed class TransferItem : ObservableObject
{
    private bool isSelected;
    private string fullPath;
    private string name;
    private bool isDirectory;
    private long sizeBytes;
    private DateTime modified;

    public TransferItem(string path)
    {
        FullPath = Path.GetFullPath(path);
        Refresh();
    }

    public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }
    public string FullPath { get => fullPath; private set => Set(ref fullPath, value); }
    public string Name { get => name; private set => Set(ref name, value); }
    public bool IsDirectory { get => isDirectory; private set => Set(ref isDirectory, value); }
    public string Kind => IsDirectory ? "Папка" : "Файл";
    public string SizeText => IsDirectory ? "-" : Format(SizeBytes);
    public long SizeBytes { get => sizeBytes; private set => Set(ref sizeBytes, value); }
    public DateTime Modified { get => modified; private set => Set(ref modified, value); }
    public string ModifiedText => Modified.ToString("yyyy-MM-dd HH:mm:ss");

    public void Refresh()
    {
        IsDirectory = Directory.Exists(FullPath);
        // Trims trailing separators so a folder path yields its last segment. A drive root yields
        // an empty name, so the full path is shown instead.
        Name = Path.GetFileName(FullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(Name)) Name = FullPath;
        var info = IsDirectory ? (FileSystemInfo)new DirectoryInfo(FullPath) : new FileInfo(FullPath);
        Modified = info.LastWriteTime;
        // Folders total every file beneath them; a file that does not exist gets 0.
        SizeBytes = IsDirectory ? CountBytes() : info.Exists ? ((FileInfo)info).Length : 0;
    }

    private long CountBytes()
    {
        // Any failure while walking the tree makes the whole total 0.
        try { return new DirectoryInfo(FullPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or reaches the largest unit, keeping at most
    /// one decimal. For example, 1536 becomes 1.5 kilobytes and 500 stays 500 bytes.
    /// </summary>
    public static string Format(long bytes)
    {
        string[] sizes = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        double size = bytes;
        int index = 0;
        while (size >= 1024 && index < sizes.Length - 1) { size /= 1024; index++; }
        return $"{size:0.#} {sizes[index]}";
    }
}
