namespace Valberix.Core.Members;

/// <summary>
/// One link as the window shows it: a copy of the link, whether it has gone silent, the number to
/// read out while waiting, the checks left while checking, its devices, the app being connected and
/// which logos it holds.
/// </summary>
public sealed record MemberLinkView(SharedLink Link, bool Silent, string? Number, int ChecksLeft,
    SharedLinkDevices Devices, SharedLinkConnect? Connect, bool HasLogo, bool HasLogo128)
{
    public Guid Id => Link.Id;

    /// <summary>Whether the person has accepted the link's offer and waits for the team to approve it.</summary>
    public bool Member => Link.Phase == SharedLinkPhase.Waiting && Link.Step == SharedLinkStep.Accepted;
}

/// <summary>An app being connected through a link: the app, the request that asked and its answer once it came.</summary>
public sealed record SharedLinkConnect(string App, string Request, SharedLinkMessage? Answer);

/// <summary>What the window shows of the member links: the links, oldest first, and the left-alone
/// notices not yet taken.</summary>
public sealed record SharedLinksSnapshot(IReadOnlyList<MemberLinkView> Links, IReadOnlyList<SharedLinkLeftAlone> LeftAlone)
{
    /// <summary>Whether there is any member link to show.</summary>
    public bool HasMemberLinks => Links.Count > 0;
}
