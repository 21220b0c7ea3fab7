namespace Valberix.Setup.Cloud;

/// <summary>
/// What a provider did not do, and in what words it was put. Made, Unsure and Unread failures name the server
/// (and its firewall) that may stand at the provider; a LeftBehind failure lists what could not be cleared up.
/// </summary>
public sealed class CloudException : Exception
{
    public CloudException(CloudFailure failure, CloudProvider provider, string? says = null,
        IReadOnlyList<string>? left = null, string? server = null, string? firewall = null)
        : base(Words(failure, provider, says, left, server, firewall))
    {
        Failure = failure;
        Provider = provider;
        Says = says;
        Left = left ?? [];
        Server = server;
        Firewall = firewall;
    }

    public CloudFailure Failure { get; }

    public CloudProvider Provider { get; }

    /// <summary>The words the provider gave, or null when it gave none.</summary>
    public string? Says { get; }

    /// <summary>What stays at the provider after a failed clear-up.</summary>
    public IReadOnlyList<string> Left { get; }

    /// <summary>The name of the server this failure may have left made.</summary>
    public string? Server { get; }

    /// <summary>The name of that server's firewall.</summary>
    public string? Firewall { get; }

    public static string Words(CloudFailure failure, CloudProvider provider, string? says,
        IReadOnlyList<string>? left, string? server, string? firewall)
    {
        string at = provider.Name();
        string named = server is null ? "the server" : server;
        switch (failure)
        {
            case CloudFailure.NotAToken:
                return $"This is not a {at} API token. Make one on {at}'s token page and paste it.";
            case CloudFailure.NoToken:
                return $"This PC holds no {at} token. Paste one first.";
            case CloudFailure.TokenNotAccepted:
                return $"{at} did not accept this token: it has expired or it was revoked. Make a new one and paste it.";
            case CloudFailure.ReadOnlyToken:
                return $"This {at} token can only read. Make one that can read and write, and paste it.";
            case CloudFailure.RateLimited:
                return $"{at} asks this PC to wait. Try again in a minute.";
            case CloudFailure.Unreachable:
                return $"{at} could not be reached. Check this PC's connection to the internet.";
            case CloudFailure.Refused:
                return $"{at} refused: {says}";
            case CloudFailure.Unsure:
                return $"{at} did not say whether {named} was made" + (says is { Length: > 0 } ? $" ({says})" : "")
                    + ". This app keeps looking for it and removes it"
                    + (firewall is null ? "" : $" and its firewall {firewall}") + " if it turns up.";
            case CloudFailure.TakenBack:
                return $"{at} did not make {named}" + (says is { Length: > 0 } ? $": {says}" : "") + ". What was made of it was removed again.";
            case CloudFailure.Unread:
                return $"{at} answered something this app does not understand about {named}. This app keeps looking for it and removes it"
                    + (firewall is null ? "" : $" and its firewall {firewall}") + " if it turns up.";
            case CloudFailure.UnreadTakenBack:
                return $"{at} answered something this app does not understand about {named}. What was made of it was removed again.";
            case CloudFailure.NoRoom:
                return $"{at} has no server that fits here just now. Try another place or try again later.";
            case CloudFailure.Full:
                return $"Your {at} account cannot hold another server. Remove one there, or ask {at} for a higher limit.";
            case CloudFailure.Taken:
                return $"{at} no longer offers this server there. Choose another.";
            case CloudFailure.NotReady:
                return $"{at} made {named}, but it did not get ready in time.";
            case CloudFailure.NotAServerName:
                return "This is not a name a server can take.";
            case CloudFailure.NotAPublicKey:
                return "This PC's SSH key is not one a server can take.";
            case CloudFailure.NotAnAuthKey:
                return "This is not a Tailscale auth key.";
            case CloudFailure.LeftBehind:
                return (says is { Length: > 0 } ? says.TrimEnd() + " " : "")
                    + $"These are left at {at} and cost money until you remove them there: "
                    + string.Join(", ", left ?? []) + ".";
            case CloudFailure.NotThere:
                return $"{at} has no such server.";
            case CloudFailure.NotAllowed:
                return $"{at} does not let this token see that.";
            default:
                return $"{at} answered something this app does not understand.";
        }
    }
}

/// <summary>One server made at a provider: where it runs, what it is and costs, and the firewall made with it.</summary>
public sealed record CloudServer(CloudProvider Provider, string Id, string Name, string Ipv4, string Type,
    string Location, decimal MonthlyPrice, string Currency, string? Firewall);

/// <summary>
/// One firewall made for a server name: the servers it is still attached to, and whether that list could not be
/// read in full.
/// </summary>
public sealed record CloudFirewall(string Id, IReadOnlyList<string> Servers, bool Unverified = false)
{
    /// <summary>Attached to nothing but the servers given (deleted ones), and known to be so.</summary>
    public bool IsFreeOf(IReadOnlySet<string> deleted) => !Unverified && Servers.All(deleted.Contains);
}

/// <summary>How a removal ended: done, or not there to remove (with the provider's answer).</summary>
public sealed record CloudDeletion(bool Deleted, CloudException? NotThere);
