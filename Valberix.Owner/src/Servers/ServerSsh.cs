namespace Valberix.Owner.Servers;
/// The optional user name and port for reaching a server over SSH.
public sealed record ServerSsh(string? User = null, int? Port = null)
{
  /// <summary>
  /// Either may be null, meaning none was given.
  /// </summary>
  public string? User { get; init; } = User;
  public int? Port { get; init; } = Port;
}
