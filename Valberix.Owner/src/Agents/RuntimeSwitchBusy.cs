namespace Valberix.Owner.Agents;

/// <summary>The runtime sentence's tail when the agent is busy: its open tasks, the chats waiting, and the desktop, if any.</summary>
public sealed record RuntimeSwitchBusy(IReadOnlyList<string> OpenTasks, int ChatsWaiting, string? Desktop = null)
{
    /// <summary>
    /// Written by hand so the task list goes through AgentPatterns.SequenceEquals instead of the
    /// record's default member comparison; GetHashCode hashes it to match.
    /// </summary>
    public bool Equals(RuntimeSwitchBusy? other)
    {
        return other is not null
            && ChatsWaiting == other.ChatsWaiting
            && Desktop == other.Desktop
            && AgentPatterns.SequenceEquals(OpenTasks, other.OpenTasks);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(ChatsWaiting, Desktop, AgentPatterns.SequenceHash(OpenTasks));
    }
}
