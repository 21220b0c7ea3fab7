
namespace Valberix.Owner.Servers;

/// <summary>
/// Something is wrong with a server, in the owner's words — what we saw and what to do about it.
/// </summary>
public sealed record Trouble
{
    public Trouble(
        string id,
        string title,
        string says,
        TroubleKind kind,
        string? fix = null,
        string? command = null,
        string? machine = null,
        string? server = null,
        IReadOnlyList<string>? agents = null,
        bool ownerOnly = false)
    {
        Id = id;
        Title = title;
        Says = says;
        Fix = fix;
        Command = command;
        Machine = machine;
        Server = server;
        // An agents list that is passed in wins, even when empty. Otherwise the list is the
        // machine alone: machine "m1" gives ["m1"], and no machine gives [].
        Agents = agents ?? (machine is null ? [] : [machine]);
        Kind = kind;
        OwnerOnly = ownerOnly;
    }

    public string Id { get; }
    public string Title { get; }

    /// <summary>What we saw happening, size of impact, one sentence.</summary>
    public string Says { get; }

    /// <summary>What to do about it, plain words.</summary>
    public string? Fix { get; }

    /// <summary>The one preset command a click would run, or null.</summary>
    public string? Command { get; }

    /// <summary>The computer this is about, if any.</summary>
    public string? Machine { get; }

    public string? Server { get; }
    public IReadOnlyList<string> Agents { get; }
    public TroubleKind Kind { get; }
    public bool OwnerOnly { get; }

    /// <summary>
    /// All three must hold: not owner-only, a machine named, and a fix that is neither null nor
    /// empty.
    /// </summary>
    public bool TakesAnAgent => !OwnerOnly && Machine is not null && !string.IsNullOrEmpty(Fix);

    /// <summary>
    /// The fix we put on the page, or null when it only sends the owner to report a problem.
    /// </summary>
    public string? ShownFix => SendsToReportAProblem(Fix) ? null : Fix;

    /// <summary>
    /// This prefix test is ordinal and case-sensitive, and a null fix never matches.
    /// </summary>
    internal static bool SendsToReportAProblem(string? fix)
        => fix is not null && fix.StartsWith("Report a problem", StringComparison.Ordinal);

    /// <summary>
    /// Agents are compared item by item and in order, ordinal, not by list reference. A new
    /// property must be added here and in GetHashCode together.
    /// </summary>
    public bool Equals(Trouble? other)
        => other is not null
            && Id == other.Id
            && Title == other.Title
            && Says == other.Says
            && Fix == other.Fix
            && Command == other.Command
            && Machine == other.Machine
            && Server == other.Server
            && Kind == other.Kind
            && OwnerOnly == other.OwnerOnly
            && Agents.SequenceEqual(other.Agents, StringComparer.Ordinal);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id);
        hash.Add(Title);
        hash.Add(Says);
        hash.Add(Fix);
        hash.Add(Command);
        hash.Add(Machine);
        hash.Add(Server);
        hash.Add(Kind);
        hash.Add(OwnerOnly);
        foreach (var agent in Agents)
            hash.Add(agent, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
