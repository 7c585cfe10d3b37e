/*
 * Stores one SSH target with its credentials and derives display labels from them. Derived labels
 * and LastStatus carry JsonIgnore, so System.Text.Json persists only the inputs plus Id. Setters
 * announce the labels that depend on them, and Clone copies a server under a fresh Id.
 */
using System.Text.Json.Serialization;
using MultiServerSync.Core;

namespace MultiServerSync.Models;

/// Сервер из списка: имя, адрес и учётные данные для SSH.
public sealed class ServerEntry : ObservableObject
{
    private string _name = string.Empty;
    private string _host = string.Empty;
    private int _port = 22;
    private string _user = "root";
    private string _password = string.Empty;
    private bool _isSelected;
    private string _lastStatus = string.Empty;

    public string Name
    {
        get => _name;
        set
        {
            if (Set(ref _name, value))
            {
                // Name feeds all three labels.
                RaiseMany(nameof(Display), nameof(Caption), nameof(PaneLabel));
            }
        }
    }

    public string Host
    {
        get => _host;
        set
        {
            if (Set(ref _host, value))
            {
                // Host also feeds all three labels.
                RaiseMany(nameof(Display), nameof(Caption), nameof(PaneLabel));
            }
        }
    }

    public int Port
    {
        get => _port;
        set
        {
            if (Set(ref _port, value))
            {
                // PaneLabel ignores the port, so it is not announced here.
                RaiseMany(nameof(Display), nameof(Caption));
            }
        }
    }

    public string User
    {
        get => _user;
        set => Set(ref _user, value);
    }

    public string Password
    {
        get => _password;
        set => Set(ref _password, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    [JsonIgnore]
    public string LastStatus
    {
        get => _lastStatus;
        set => Set(ref _lastStatus, value);
    }

    [JsonIgnore]
    public string Display => string.IsNullOrWhiteSpace(Name) ? $"{Host}:{Port}" : $"{Name} ({Host}:{Port})";

    /// Имя и адрес; стандартный порт 22 не показывается.
    [JsonIgnore]
    public string Caption
    {
        get
        {
            // Name "db", Host "h": port 2222 gives "db (h:2222)", while 22 or 0 gives "db (h)";
            // Display would show "db (h:22)".
            string ssh = Port <= 0 || Port == 22 ? Host : $"{Host}:{Port}";
            return string.IsNullOrWhiteSpace(Name) ? ssh : Name + " (" + ssh + ")";
        }
    }

    /// В плитке и заголовке состояния лишнего не добавляем.
    [JsonIgnore]
    public string PaneLabel => string.IsNullOrWhiteSpace(Name) ? Host : Name;

    /// <summary>
    /// Each new instance gets 32 hex digits without dashes; a deserialized Id replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The copy gets its own Id, so it counts as a different server; LastStatus is not carried
    /// over.
    /// </summary>
    public ServerEntry Clone() => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Name = Name,
        Host = Host,
        Port = Port,
        User = User,
        Password = Password,
        IsSelected = IsSelected,
    };
}
