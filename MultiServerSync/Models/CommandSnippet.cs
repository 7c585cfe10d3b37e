/*
 * Holds one command-book entry whose Preview is a one-line digest of Command, built by
 * ShortLineConverter.Shorten with its default limit.
 */
using MultiServerSync.Core;

namespace MultiServerSync.Models;

/// Сниппет команды: сама команда и комментарий к ней.
public sealed class CommandSnippet : ObservableObject
{
    private string _comment = string.Empty;
    private string _command = string.Empty;

    public string Comment
    {
        get => _comment;
        set => Set(ref _comment, value);
    }

    public string Command
    {
        get => _command;
        set
        {
            if (Set(ref _command, value))
            {
                // Preview is computed on read, so it is announced here whenever a new Command is
                // accepted.
                Raise(nameof(Preview));
            }
        }
    }

    public string Preview => ShortLineConverter.Shorten(Command);
}
