using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

/// <summary>
/// A save ask for one model account.
/// </summary>
internal sealed record SaveAccountAsk(
    string BaseSha256,
    string Account,
    string Provider,
    string Title,
    string? Kind = null,
    string? Secret = null,
    string? Address = null,
    string? Model = null);

/// <summary>
/// Needs the same BaseSha256 as a save ask, and sends Delete as its own field.
/// </summary>
internal sealed record DeleteAccountAsk(string BaseSha256, string Account, bool Delete);

/// <summary>
/// The write side of a model account.
/// </summary>
public sealed record ModelAccountWrite(
    string Provider,
    string Title,
    string? Kind = null,
    string? Secret = null,
    string? Address = null,
    string? Model = null)
{
    /// <summary>
    /// Always kind "key" with no address. A null title falls back to the catalog title for the
    /// provider.
    /// </summary>
    public static ModelAccountWrite ForKey(ModelProvider provider, string secret, string? model = null, string? title = null)
        => new(ModelProviders.Raw(provider), title ?? ModelProviderCatalog.Title(provider), "key", secret, Address: null, model);

    /// <summary>
    /// Always the Own provider with kind "server". The secret may stay null, so a server address
    /// alone is enough.
    /// </summary>
    public static ModelAccountWrite ForServer(string address, string? secret = null, string? model = null, string? title = null)
        => new(ModelProviders.Raw(ModelProvider.Own), title ?? ModelProviderCatalog.Title(ModelProvider.Own), "server", secret, address, model);

    /// <summary>
    /// Any provider, with the kind the catalog gives it.
    /// </summary>
    public static ModelAccountWrite ForProvider(
        ModelProvider provider, string? secret = null, string? address = null, string? model = null, string? title = null)
        => new(ModelProviders.Raw(provider), title ?? ModelProviderCatalog.Title(provider), ModelProviderCatalog.Kind(provider), secret, address, model);

    /// <summary>A saved label that carries no secret and no server.</summary>
    public static ModelAccountWrite ForLabel(string provider, string title)
        => new(provider, title, Kind: null, Secret: null, Address: null, Model: null);
}

/// <summary>The account receipt.</summary>
public sealed record ModelAccountReceipt(
    bool Ok,
    string RequestId,
    string Account,
    string Revision,
    string Sha256,
    bool Changed,
    bool Deleted,
    bool? Replayed = null);
