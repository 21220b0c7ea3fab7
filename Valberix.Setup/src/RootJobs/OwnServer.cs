using System.Text.Json.Serialization;

namespace Valberix.Setup.RootJobs;

/// <summary>The owner's own host and login, the fallback for a hub with no machine-list entry.
/// Same wire shape as <see cref="MachineAccess"/>.</summary>
public sealed record OwnServer(
    [property: JsonPropertyName("machine")] string Machine,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("ssh-user")] string? SshUser = null,
    [property: JsonPropertyName("ssh-port")] int? SshPort = null)
{
    /// <summary>
    /// The reach this own-server names; FleetRecord uses it only when Machine equals the server
    /// asked about.
    /// </summary>
    public MachineReach Reach => new(Address, SshUser, SshPort);
}
