/*
 * Parses one JSON entry into a model account, returning null unless it is an object with kind key
 * or server and a provider that ModelProviders.Of resolves.
 */
using System.Text.Json;

namespace Valberix.Owner.Reads;

// A model provider account, reached through a key (a vault reference) or a server (an address).
public sealed record ModelAccount(string Id, ModelProvider Provider, string Kind, string? Secret = null, string? Address = null)
{
    internal static ModelAccount? Of(string id, JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object)
            return null;
        string? kind = Text("kind");
        if (kind is not ("key" or "server") || ModelProviders.Of(Text("provider")) is not { } provider)
            return null;
        string? secret = Text("secret");
        // A secret that is not a vault reference becomes null, and the account is still returned.
        return new ModelAccount(id, provider, kind, secret is not null && Vault.VaultIds.IsReference(secret) ? secret : null, Text("address"));

        // A missing property gives null.
        string? Text(string name) => entry.TryGetProperty(name, out JsonElement value) ? Lenient.Text(value) : null;
    }
}
