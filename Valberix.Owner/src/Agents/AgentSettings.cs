/*
 * Request, input and receipt records for agent settings, agent identity, active state and team
 * line counts. Two input records turn themselves into committed requests.
 */
using System.Text.Json;
using Valberix.Core;

namespace Valberix.Owner.Agents;

public sealed record AgentSettingsAsk(string Agent, string? Mind, string? Skills, string? Cap, string? Computer, string? Genuine, string? Personality, bool Commit);
public sealed record AgentIdentityAsk(string Agent, string? Adds, string? Cap, string? Mind, string? Runs, string? Does, string? TheyOwn, string? First, bool Commit);
public sealed record AgentActiveAsk(string Agent, bool Off, bool Commit);
public sealed record TeamLinesAsk(int Doing, int Talking, int Listening, bool Commit);
public sealed record TeamLinesInput(int? Doing, int? Talking, int? Listening)
{
    /// <summary>
    /// Fills each null count from the matching fallback argument and always sets Commit to true.
    /// For example, Doing null and Talking 5 with fallbacks 1, 2 and 3 gives Doing 1, Talking 5 and
    /// Listening 3.
    /// </summary>
    public TeamLinesAsk CommittedWith(int doing, int talking, int listening) => new(
        Doing: Doing ?? doing,
        Talking: Talking ?? talking,
        Listening: Listening ?? listening,
        Commit: true);
}
public sealed record TeamLinesReceipt(bool Ok, string Text, int? Doing, int? Talking, int? Listening, string? Saved);
public sealed record AgentSettingsInput(string Agent, string? LocalMind, string? Skills, string? Thinking, string? Computer, string? Genuine, string? Personality);
public sealed record AgentIdentityInput(string Agent, string? Adds, string? Thinking, string? LocalMind, string? Runs, string? Purpose, string? TheyOwn, string? First)
{
    /// <summary>
    /// Maps the input onto the ask by position, so Thinking becomes Cap, LocalMind becomes Mind and
    /// Purpose becomes Does. Reordering either record's string parameters would swap values without
    /// any compile error. Commit is always true.
    /// </summary>
    public AgentIdentityAsk ToAsk() => new(
        Agent,
        Adds,
        Thinking,
        LocalMind,
        Runs,
        Purpose,
        TheyOwn,
        First,
        Commit: true);
}
public sealed record ScreenSettingsInput(int? Doing, int? Talking, int? Listening);
