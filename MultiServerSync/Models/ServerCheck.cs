/*
 * Pairs a shared ServerEntry with a separate selection flag, so ticking a row here leaves
 * ServerEntry.IsSelected unchanged.
 */
using MultiServerSync.Core;

namespace MultiServerSync.Models;

/// Строка сервера-галочки: один сервер плюс отметка.
public sealed class ServerCheck : ObservableObject
{
    private bool _isSelected;

    public ServerCheck(ServerEntry server, bool isSelected)
    {
        Server = server;
        _isSelected = isSelected;
    }

    public ServerEntry Server { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}
