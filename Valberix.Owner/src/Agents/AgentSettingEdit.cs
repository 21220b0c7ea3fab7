using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

/// <summary>
/// A pending change to one field of one agent.
/// </summary>
public abstract record AgentSettingEdit
{
    /// <summary>
    /// The private constructor means only the records nested here can derive, so the switches below
    /// cover every kind of edit.
    /// </summary>
    private AgentSettingEdit() { }

    public abstract AgentSettingField Target { get; }

    public sealed record Role(string Value) : AgentSettingEdit
    {
        public override AgentSettingField Target => AgentSettingField.Role;
    }
    public sealed record ReportsTo(string Value) : AgentSettingEdit
    {
        public override AgentSettingField Target => AgentSettingField.ReportsTo;
    }
    public sealed record Model(string Name, string Effort) : AgentSettingEdit
    {
        public override AgentSettingField Target => AgentSettingField.Model;
    }
    public sealed record Capabilities(IReadOnlyList<string> Can) : AgentSettingEdit
    {
        public override AgentSettingField Target => AgentSettingField.Capabilities;
        /// <summary>
        /// Default record equality would compare the list reference, so two edits with the same
        /// capabilities would differ; this compares by content instead.
        /// </summary>
        public bool Equals(Capabilities? other) =>
            other is not null && AgentPatterns.SequenceEquals(Can, other.Can);
        /// <summary>
        /// Kept in step with Equals so that equal edits hash alike.
        /// </summary>
        public override int GetHashCode() => AgentPatterns.SequenceHash(Can);
    }
    public sealed record Screen(ScreenSettingsInput? Value) : AgentSettingEdit
    {
        public override AgentSettingField Target => AgentSettingField.Screen;
    }

    /// <summary>
    /// True when the freshly read line already holds this edit's value.
    /// The comparison is against the line, not the edit. When the line has
    /// no capabilities of its own, the given capabilities stand in for them.
    /// </summary>
    public bool IsSaved(TeamLine line, IReadOnlyList<string> can) =>
        this switch
        {
            Role edit => line.Role == edit.Value,
            ReportsTo edit => line.ReportsTo == edit.Value,
            Model edit => line.Model == edit.Name && line.Effort == edit.Effort,
            Capabilities edit => new HashSet<string>(edit.Can, StringComparer.Ordinal)
                .SetEquals(line.Can ?? can),
            Screen edit => Equals(line.Screen, edit.Value),
            _ => false
        };

    /// <summary>
    /// True when the fields differ.
    /// </summary>
    public static bool Changed(AgentSettingField field, TeamLine before, TeamLine after) =>
        field switch
        {
            AgentSettingField.Role => before.Role != after.Role,
            AgentSettingField.ReportsTo => before.ReportsTo != after.ReportsTo,
            AgentSettingField.Model => before.Model != after.Model
                || before.Effort != after.Effort,
            AgentSettingField.Capabilities => !new HashSet<string>(
                before.Can ?? Array.Empty<string>(), StringComparer.Ordinal)
                    .SetEquals(after.Can ?? Array.Empty<string>()),
            AgentSettingField.Screen => !Equals(before.Screen, after.Screen),
            _ => false
        };

    /// <summary>
    /// Turn the edit into what the mouth writes.
    /// For the graph it carries the team's own lines on; for the
    /// configuration file it carries only the fields this row understands,
    /// so the capabilities already there keep their positions.
    ///
    /// <paramref name="allowsLeads"/> is passed on to the check of the lines.
    /// </summary>
    public AgentSettingRequest BuildRequest(string agent, TeamReading team,
        IReadOnlyList<string> can, bool allowsLeads = true,
        AgentBook? book = null)
    {
        // The position is kept so the edited row can be replaced in place, and an agent no longer
        // in the team fails before anything is built.
        var index = -1;
        for (var i = 0; i < team.Lines.Count; i++)
            if (team.Lines[i].Agent == agent) { index = i; break; }
        if (index < 0)
            throw new SettingProblemException((book ?? AgentBook.Empty).Label(agent) + " is not in the team now.");

        var line = team.Lines[index];
        // Role and reporting changes are sent as the whole set of team lines, while the other
        // fields go as this agent's settings.
        if (this is Role || this is ReportsTo)
        {
            // Every line is rebuilt with only this agent's row changed, so the check judges the
            // team as it would stand after the save.
            var positions = team.Lines.Select(l =>
                new ReportingLinePosition(l.Agent, l.Role, l.ReportsTo)).ToList();
            positions[index] = this switch
            {
                Role edit => positions[index] with { Role = edit.Value },
                ReportsTo edit => positions[index] with { ReportsTo = edit.Value },
                _ => positions[index]
            };

            var lines = new TeamLinesInput(positions);
            var lineProblem = lines.Problem(team, allowsLeads, book);
            if (lineProblem is not null)
                throw new SettingProblemException(lineProblem);
            return new AgentSettingRequest.Lines(team.Sha256, lines);
        }

        // Screen starts as null, so a Model or Capabilities edit sends no screen value;
        // capabilities fall back to the given list, as in IsSaved.
        var settings = new AgentSettingsInput(line.Model, line.Effort,
            line.Can ?? can, null);

        // Only the edited field is replaced and the others keep what was read.
        settings = this switch
        {
            Model edit => settings with { Model = edit.Name, Effort = edit.Effort },
            Capabilities edit => settings with { Can = edit.Can },
            Screen edit => settings with { Screen = edit.Value },
            _ => settings
        };

        if (!settings.IsValid)
            throw new SettingProblemException("The hub does not take this value.");

        return new AgentSettingRequest.Settings(agent, team.Sha256, settings.Normalized);
    }
}

/// <summary>The outcome of a save, and what the mouth has to say about it.</summary>
public sealed record SettingSaveOutcome(
    SettingSaveOutcomeKind Kind,
    string? Reason = null,
    TeamSettingsReceipt? SettingsReceipt = null,
    TeamLinesReceipt? LinesReceipt = null);
