/*
 * Holds one agent from a join offer: its name and role pair, and the maker and route behind it.
 * SharedLinkOffer.Parse builds one for each checked agents entry, and ToString prints both parts
 * through their own ToString.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace Valberix.Core.Members;

/// <summary>
/// One agent on a join offer — its name, and what is behind it.
/// </summary>
public sealed record SharedLinkJoinAgent
{
    public SharedAgentName Words { get; init; }
    public SharedAgentAI AI { get; init; }

    public SharedLinkJoinAgent(SharedAgentName Words, SharedAgentAI AI)
    {
        this.Words = Words;
        this.AI = AI;
    }

    public void Deconstruct(out SharedAgentName Words, out SharedAgentAI AI)
    {
        Words = this.Words;
        AI = this.AI;
    }

    /// Always prints `Words = ...` even for null values.
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("SharedLinkJoinAgent");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws if the stack runs low, since printing the members recurses into their own
        // ToString.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Words = ");
        builder.Append(Words);
        builder.Append(", AI = ");
        // A null AI appends nothing; this happens when the entry had no ai member, because
        // SharedAgentAI.Of returns null then.
        builder.Append(AI);
        return true;
    }
}
