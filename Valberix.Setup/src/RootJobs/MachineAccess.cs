using System.Text.Json.Serialization;

namespace Valberix.Setup.RootJobs;

/// <summary>One machine-list item as the client receives it, wire names unchanged.
/// <see cref="SshPort"/> is nullable with no default initializer, so a serialization that omits the key
/// reads back as <c>null</c>.</summary>
public sealed record MachineAccess(
    [property: JsonPropertyName("machine")] string Machine,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("ssh-user")] string? SshUser = null,
    [property: JsonPropertyName("ssh-port")] int? SshPort = null)
{
    /// <summary>The reach this entry names: its address, ssh user and ssh port.</summary>
    public MachineReach Reach => new(Address, SshUser, SshPort);
}
