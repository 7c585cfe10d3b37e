/*
 * Display models for browsing a remote folder: tree nodes whose children are loaded on demand, and
 * flat listing rows that format their icon, size and date for display.
 */
using System.Collections.ObjectModel;
using MultiServerSync.Core;
using MultiServerSync.Models;
using Wpf.Ui.Controls;

namespace MultiServerSync.Views.Dialogs;

/// <summary>Узел дерева с отложенной подгрузкой дочерних элементов.</summary>
public sealed class RemoteNode : ObservableObject
{
    public RemoteNode(string name, string fullPath)
    {
        Name = name;
        FullPath = fullPath;
        // Every public-constructed node starts with one placeholder child, so the tree shows an
        // expander before the real contents are fetched; the placeholder has an empty path and no
        // children of its own.
        Children = new ObservableCollection<RemoteNode>
        {
            new RemoteNode("…", string.Empty, isPlaceholder: true),
        };
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsPlaceholder { get; }

    public bool IsLoaded { get; set; }

    public ObservableCollection<RemoteNode> Children { get; }

    private RemoteNode(string name, string fullPath, bool isPlaceholder)
    {
        Name = name;
        FullPath = fullPath;
        IsPlaceholder = isPlaceholder;
        Children = new ObservableCollection<RemoteNode>();
    }
}

/// <summary>Строка листинга удалённой папки.</summary>
public sealed class ListingItem
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public required bool IsDirectory { get; init; }
    public required long Length { get; init; }
    public required DateTime Modified { get; init; }

    public SymbolRegular Symbol => IsDirectory
        ? SymbolRegular.Folder24
        : SymbolRegular.Document24;

    /// <summary>
    /// Directories show no size; files are formatted by TransferItem.Format.
    /// </summary>
    public string SizeText => IsDirectory ? string.Empty : TransferItem.Format(Length);

    /// <summary>
    /// Dates in the year 1970 or earlier show as blank instead of a date.
    /// </summary>
    public string ModifiedText => Modified.Year > 1970 ? Modified.ToString("dd.MM.yyyy HH:mm") : string.Empty;
}
