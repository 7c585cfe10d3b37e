/*
 * Describes one server connection. JsonIgnore keeps the status and the derived labels out of
 * serialized JSON, while Display, Caption and PaneLabel compose user, host, port and name.
 */
using MultiServerSync.Core;
using System.Text.Json.Serialization;

namespace MultiServerSync.Models;

public sealed class ServerEntry : ObservableObject
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    public bool IsSelected { get; set; }

    [JsonIgnore]
    public string LastStatus { get; set; }

    [JsonIgnore]
    public string Display => $"{User}@{Host}:{Port}";

    [JsonIgnore]
    public string Caption => string.IsNullOrWhiteSpace(Name) ? Host : Name;

    [JsonIgnore]
    public string PaneLabel => Caption + " · " + Host;

    /// <summary>
    /// Copies the serialized fields into a new instance; LastStatus is not copied.
    /// </summary>
    public ServerEntry Clone() => new()
    {
        Id = Id,
        Name = Name,
        Host = Host,
        Port = Port,
        User = User,
        Password = Password,
        IsSelected = IsSelected
    };
}
