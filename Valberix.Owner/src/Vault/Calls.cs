using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Core;

namespace Valberix.Owner.Vault;

// The request bodies sent to the Hub.
internal sealed record PrintBody(string Kind, string Hash, int Len);

internal sealed record AddBody(
    string Login,
    string Title,
    string Kind,
    IReadOnlyList<PrintBody> Fingerprints,
    string Env,
    string Address);

internal sealed record IntakeBody(string Login, string Ciphertext, string Statement, string Signature);

internal sealed record SignedBody(string Statement, string Signature);

// Grant is opaque here: the Owner holds it and hands it back.
internal sealed record GrantBody(
    string Login,
    string Agent,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Grant);

internal sealed record AnswerBody(string Login, string Decline, string Note, string Clarify);

// The sealed copy is opaque here.
internal sealed record RecoveryCopyBody(string Sealed);

// The calls the screens make against the Hub.
public interface IVaultCalls
{
    Uri Hub { get; }
    string Database { get; }
    bool WritesNow { get; }
    IReadOnlyList<string> Features { get; }
    IReadOnlyList<OwnerNeed> Needs { get; }
    IReadOnlyList<string> Holders { get; }
    DateTimeOffset Now { get; }
    /// <summary>
    /// Query pairs are a list, not a dictionary, so a name may repeat and order is kept.
    /// </summary>
    Task<OwnerAnswer<JsonDocument>> GetAsync(
        string route, IReadOnlyList<(string Name, string Value)> query, int limit, CancellationToken cancel);
    /// <summary>
    /// The caller passes TBody's JsonTypeInfo, so the body is serialized from that metadata rather
    /// than by reflection.
    /// </summary>
    Task<OwnerAnswer<JsonDocument>> PostAsync<TBody>(
        string route, TBody body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<TBody> type,
        Guid requestId, CancellationToken cancel);
    Task RefreshAsync();

    /// <summary>
    /// Returns this same instance, not a snapshot.
    /// </summary>
    public IVaultCalls Held() => this;
}
