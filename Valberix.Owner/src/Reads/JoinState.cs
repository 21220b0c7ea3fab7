using static Valberix.Owner.Reads.Lenient;

namespace Valberix.Owner.Reads;

/// <summary>One unconfirmed join row over the wire — the account's own answer to <c>join_state</c>.</summary>
public sealed record JoinState(string Name, string Kind, double Created, double ExpiresAt, string State, string? Server = null)
{
    /// <summary>Whether this row is the asked-about one: by name when one was sent, else by kind and expires-at.</summary>
    public bool IsOf(string name, string kind, double expiresAt) => name.Length != 0 ? Name == name : Kind == kind && Math.Abs(ExpiresAt - expiresAt) < 0.001;
}
