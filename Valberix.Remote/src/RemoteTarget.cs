namespace Valberix.Remote;

/// <summary>
/// Where the box is: a host, a port, and whose account we're on.
/// <see cref="PortGivenFor"/> names the host a non-standard port was given for.
/// </summary>
public sealed record RemoteTarget(string Host, int Port, string User, string? PortGivenFor = null)
{
    /// <summary>
    /// Whether the port belongs to this host: the standard port 22, or a port
    /// that was given for exactly this host.
    /// </summary>
    public bool PortIsOwners =>
        Port == 22 || string.Equals(PortGivenFor, Host, StringComparison.Ordinal);
}
