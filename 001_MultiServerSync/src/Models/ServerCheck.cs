/*
 * Pairs a server with a checkbox state; the constructor sets the flag directly, so creating one
 * raises no change event.
 */
using MultiServerSync.Core;

namespace MultiServerSync.Models;

public sealed class ServerCheck : ObservableObject
{
    private bool isSelected;

    public ServerCheck(ServerEntry server, bool isSelected)
    {
        Server = server;
        this.isSelected = isSelected;
    }

    public ServerEntry Server { get; }
    public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }
}
