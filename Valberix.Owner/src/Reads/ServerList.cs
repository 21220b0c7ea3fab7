using System.Text.Json;

namespace Valberix.Owner.Reads;

/// <summary>
/// The server list a read returns: the catalogue's servers, the hub among them,
/// with the list's revision, sharing state and guided shape.
/// </summary>
public sealed record ServerList(
    string Db,
    double Time,
    IReadOnlyList<ServerEntry> Servers,
    string? DesiredRevision = null,
    JoinState? Join = null,
    bool? HubShared = null,
    JsonElement? Shape = null)
{
    /// <summary>the guided step the shape holds, when it is one of "one", "two" or "each"; otherwise null</summary>
    public string? KeptStep => Shape is { ValueKind: JsonValueKind.Object } s
        && s.TryGetProperty("step", out var k) && k.ValueKind == JsonValueKind.String
        && k.GetString() is "one" or "two" or "each"
        ? k.GetString()! : null;

    /// <summary>the hub's row, or null if the list has none</summary>
    public ServerEntry? HubRow => Servers.FirstOrDefault(s => s.Hub);

    /// <summary>the take-able servers (catalogue order)</summary>
    public IReadOnlyList<ServerEntry> Available => Servers.Where(s => s.Available).ToList();

    /// <summary>the server an agent sits on, or null if it sits on none</summary>
    public ServerEntry? ServerOf(string agent) => Servers.FirstOrDefault(s => s.Agents.Contains(agent));

    /// <summary>Whether the agent may take the named server: it exists, is not
    /// the hub, and holds no other agent.</summary>
    public bool TakesFirst(string agent, string name)
    {
        var row = Servers.FirstOrDefault(s => s.Name == name);
        // All holds on an empty agent list, so a free server passes; a server this same agent
        // already holds passes too, so taking it again is allowed.
        return row is not null && !row.Hub && row.Agents.All(a => a == agent);
    }

    /// <summary>What is wrong with this list for the given database, or null
    /// when nothing is.</summary>
    internal string? Problem(string database)
    {
        // Checks run in this order and only the first failure is reported.
        if (Db != database) return "the list is of another generation";
        // Rejects NaN and both infinities.
        if (!double.IsFinite(Time)) return "time is not finite";
        if (Servers.Count > 1000) return "more than 1000 servers";
        // Ordinal comparison, so names differing only in case count as different servers.
        if (Servers.Select(s => s.Name).Distinct(StringComparer.Ordinal).Count() != Servers.Count)
            return "two servers have one name";
        if (!Servers.All(s => ServerNames.IsServer(s.Name) || ServerNames.IsMachine(s.Name)))
            return "a server's name is of no known shape";
        return null;
    }
}

/// <summary>One server of the list.</summary>
/// <param name="Name">the server's name</param>
public sealed record ServerEntry(
    string Name,
    bool Hub,
    bool Joined,
    IReadOnlyList<string> Agents,
    bool Available,
    IReadOnlyList<string> Why,
    string? Kind = null,
    string? Address = null,
    string? User = null,
    ServerReading? Reading = null,
    ServerJob? Job = null,
    JsonElement? Load = null,
    JsonElement? Hardening = null,
    JsonElement? Access = null,
    IReadOnlyList<string>? ModelProviders = null,
    string? InstallEnded = null)
{
    /// <summary>whether this machine is a Mac</summary>
    public bool IsMac => Kind == "mac";

    /// <summary>whether this machine takes model accounts: it is not a Mac and has model providers</summary>
    public bool TakesModelAccounts => !IsMac && (ModelProviders?.Count ?? 0) > 0;

    /// <summary>the symbol a machine's row wears (server.rack for linux, desktopcomputer for mac)</summary>
    public string Symbol => IsMac ? "desktopcomputer" : "server.rack";

    /// <summary>whether this member runs linux: its declared kind, or else what its readings report as its operating system.</summary>
    public bool ReportsLinux(IEnumerable<MachineStatus> readings)
    {
        // A declared kind wins over the readings, and any kind but "linux", "mac" included, gives
        // false.
        if (Kind is not null) return Kind == "linux";
        var os = readings.FirstOrDefault(r => r.Machine == Name)?.Os;
        if (os is not { ValueKind: JsonValueKind.Object } o || !o.TryGetProperty("name", out var n) || n.ValueKind != JsonValueKind.String) return false;
        var name = n.GetString();
        // Any non-empty OS name counts as linux unless it starts with "macOS", compared
        // case-sensitively; a missing or non-string name gives false.
        return !string.IsNullOrEmpty(name) && !name.StartsWith("macOS", StringComparison.Ordinal);
    }

    /// <summary>this machine's prepare job for the given agent, or null when it holds another job or none.</summary>
    public ServerJob? Preparation(string agent)
    {
        var job = Job;
        // A prepare job held for another agent also yields null.
        return job is { Kind: "prepare" } && job.Agent == agent ? job : null;
    }
}
