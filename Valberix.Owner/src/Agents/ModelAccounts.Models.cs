using System.Text.Json.Serialization;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

/// <summary>
/// A model account of an agent. A key account is a seller behind a
/// key; a model server account is a model server at an address.
/// </summary>
public sealed record AgentModelAccount(
    string Kind,
    string Provider,
    string? Label = null,
    string? Address = null)
{
    /// <summary>
    /// A server with no address shows as an empty string; any kind other than "server" shows as a
    /// key account.
    /// </summary>
    [JsonIgnore]
    public string AccountWords => Kind == "server" ? (Address ?? "") : "Key";

    [JsonIgnore]
    public string UsageWords => Kind == "server" ? "Local model" : "Paid per use";

    /// <summary>
    /// The provider as an enum, null for a provider outside the known set.
    /// </summary>
    [JsonIgnore]
    public ModelProvider? ModelProvider => ModelProviders.Of(Provider);
}
