/*
 * Holds the outcome of pasting a model server address: the kept address on success, or the refusal
 * explaining why it failed.
 */
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>What pasting an address came back with.</summary>
public sealed record ModelServerAddressResult(string? Address, ModelAccountRefusal? Refusal)
{
    public static ModelServerAddressResult Ok(string address) => new(address, null);

    public static ModelServerAddressResult Fail(ModelAccountRefusal refusal) => new(null, refusal);

    /// <summary>
    /// A record built directly with both values set, or with neither, counts as a failure.
    /// </summary>
    public bool IsSuccess => Address is not null && Refusal is null;
}
