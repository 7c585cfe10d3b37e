/*
 * Describes a local file or folder queued for upload and shows its size and date. The kind is
 * fixed once in the constructor, which then measures right away; Refresh re-measures on demand.
 * Measure walks a folder recursively, summing sizes and finding the newest write time, and any
 * exception yields placeholders "—", -1 and a default date. Format prints sizes in 1024-based
 * units.
 */
using MultiServerSync.Core;

namespace MultiServerSync.Models;

/// Файл или папка для выгрузки: отличие в том, что папка уходит рекурсивно целиком.
public sealed class TransferItem : ObservableObject
{
    private bool _isSelected = true;
    private string _sizeText = "—";
    private long _sizeBytes = -1;
    private DateTime _modified;

    public TransferItem(string path)
    {
        FullPath = path;
        // Fixed at construction; a missing path counts as a file, and measuring it then falls back
        // to placeholders.
        IsDirectory = Directory.Exists(path);
        // Trimming the separator lets "dir\" yield "dir"; when no name remains, as for a drive
        // root, the full path is used.
        Name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        if (string.IsNullOrEmpty(Name))
        {
            Name = path;
        }

        Refresh();
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public string FullPath { get; }

    public string Name { get; }

    public bool IsDirectory { get; }

    public string Kind => IsDirectory ? "Папка" : "Файл";

    public string SizeText
    {
        get => _sizeText;
        private set => Set(ref _sizeText, value);
    }

    public long SizeBytes
    {
        get => _sizeBytes;
        private set => Set(ref _sizeBytes, value);
    }

    public DateTime Modified
    {
        get => _modified;
        private set
        {
            if (Set(ref _modified, value))
            {
                Raise(nameof(ModifiedText));
            }
        }
    }

    /// <summary>
    /// The default date comes from a failed measurement and shows as "—".
    /// </summary>
    public string ModifiedText => Modified == default ? "—" : Modified.ToString("dd.MM.yyyy HH:mm");

    public void Refresh()
    {
        (string size, long bytes, DateTime date) = Measure();
        SizeText = size;
        SizeBytes = bytes;
        Modified = date;
    }

    public static string Format(long bytes)
    {
        string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
        double value = bytes;
        int i = 0;
        // Divides until under 1024 or at ТБ: 1536 gives "1.5 КБ", 1023 gives "1023 Б" as a whole
        // number.
        while (value >= 1024 && i < units.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return i == 0 ? $"{bytes} {units[0]}" : $"{value:0.##} {units[i]}";
    }

    private (string Size, long Bytes, DateTime Date) Measure()
    {
        try
        {
            if (IsDirectory)
            {
                DirectoryInfo info = new(FullPath);
                // Starts from the folder's own time, so an empty folder reports "0 файл(ов), 0 Б"
                // with that date.
                DateTime newest = info.LastWriteTime;
                long total = 0;
                int files = 0;
                // Includes every subfolder; an exception anywhere in the walk discards the partial
                // totals through the catch below.
                foreach (FileInfo file in info.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    total += file.Length;
                    files++;
                    if (file.LastWriteTime > newest)
                    {
                        newest = file.LastWriteTime;
                    }
                }

                return ($"{files} файл(ов), {Format(total)}", total, newest);
            }

            FileInfo fileInfo = new(FullPath);
            return (Format(fileInfo.Length), fileInfo.Length, fileInfo.LastWriteTime);
        }
        catch
        {
            return ("—", -1, default);
        }
    }
}
