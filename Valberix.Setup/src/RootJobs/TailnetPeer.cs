namespace Valberix.Setup.RootJobs;

/// <summary>One device on the owner's tailnet: its device name and its operating systems (empty where none are known).</summary>
public sealed record TailnetPeer(string Name, IReadOnlySet<string> Os);
