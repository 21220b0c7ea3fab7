namespace Valberix.Core.Members;

/// <summary>
/// One visible agent as it stands in the shared link cell — the apps' people list and the
/// Link app's sheet rows.
/// </summary>
public sealed record SharedLinkAgent(string Agent, SharedAgentName Words, long Newest,
    SharedAgentAI AI);
