/*
 * Declares what a cloud provider's code must offer: a token check, offers for a hub or agent
 * server, and listing, making and deleting servers, firewalls and keys. It also names, as enums,
 * the failures, the four providers and the two server uses. Every call is asynchronous and takes a
 * cancellation token that defaults to none.
 */
namespace Valberix.Setup.Cloud;

/// <summary>
/// With no explicit values, each member's number follows its place in the list, so inserting one
/// renumbers every member after it.
/// </summary>
public enum CloudFailure
{
    NotAToken, NoToken, TokenNotAccepted, ReadOnlyToken, RateLimited, Unreachable, Refused, Unsure, TakenBack, Unread,
    UnreadTakenBack, NotUnderstood, NoRoom, Full, Taken, NotReady, NotAServerName, NotAPublicKey, NotAnAuthKey, LeftBehind,
    NotThere, NotAllowed,
}

public enum CloudProvider { Hetzner, DigitalOcean, Vultr, Akamai }

public enum CloudServerUse { Hub, Agent }

public interface ICloud
{
    CloudProvider Provider { get; }
    bool IsHeld { get; }
    Task CheckTokenAsync(string pasted, CancellationToken cancel = default);
    /// <summary>
    /// except is optional and null by default.
    /// </summary>
    Task<IReadOnlyList<CloudOffer>> OffersAsync(CloudServerUse use, IReadOnlySet<string>? except = null, CancellationToken cancel = default);
    Task<IReadOnlyList<CloudExisting>> ServersAsync(CancellationToken cancel = default);
    Task<CloudServer> MakeAsync(CloudOrder order, CancellationToken cancel = default);
    /// <summary>
    /// accepted is an optional callback, null unless given.
    /// </summary>
    Task<CloudDeletion> DeleteAsync(string id, Action? accepted = null, CancellationToken cancel = default);
    Task<IReadOnlyList<CloudFirewall>> FirewallsAsync(string serverName, CancellationToken cancel = default);
    /// <summary>
    /// Works from a server name and a set, unlike DeleteFirewallAsync below, which takes a single
    /// id.
    /// </summary>
    Task DeleteFirewallsAsync(string serverName, IReadOnlySet<string> deleted, CancellationToken cancel = default);
    Task DeleteFirewallAsync(string id, CancellationToken cancel = default);
    Task DeleteKeyAsync(string publicKey, CancellationToken cancel = default);
}
