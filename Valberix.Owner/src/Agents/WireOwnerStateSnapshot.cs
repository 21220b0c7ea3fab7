using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>
/// The record /ui/state puts on the wire: schema_version, db, time, agents. A state that is
/// not this shape is a malformed answer, never an empty or a dead hub.
/// </summary>
internal sealed record WireOwnerStateSnapshot(
    int SchemaVersion,
    string Db,
    double Time,
    IReadOnlyList<WireOwnerAgentState> Agents,
    IReadOnlyList<string>? UiFeatures = null)
{
    /// <summary>
    /// The snapshot that honours the two conditions a state is only good on: it is of the
    /// fleet <b>this</b> window reads (db must be the remembered one), and it is this record's
    /// shape.
    /// </summary>
    public OwnerStateSnapshot ToSnapshot(string expectedDatabase, string read)
    {
        // The version and generation checks run before any agent is converted, so a wrong answer
        // is rejected whole and no partial snapshot is built.
        if (SchemaVersion != 1)
            throw HubException.InvalidResponse(read, "schema_version is not 1");
        // An empty db never passes. Any other db than the remembered one means these agents are
        // not of the fleet this window reads.
        if (Db.Length == 0 || Db != expectedDatabase)
            throw HubException.InvalidResponse(read, "the state is of another generation");
        if (!double.IsFinite(Time))
            throw HubException.InvalidResponse(read, "time is not finite");

        if (UiFeatures is not null && UiFeatures.Any(feature => feature is null))
            throw HubException.InvalidResponse(read, "ui_features contains a null entry");
        // The record type says non-null, but deserialization leaves Agents null when the field is
        // absent, so this is checked at run time.
        if (Agents is null)
            throw HubException.InvalidResponse(read, "agents is missing");

        // Names are compared ordinally, so "Ann" and "ann" are two agents. An exact repeat fails
        // the whole read rather than one agent hiding another.
        var names = new HashSet<string>(StringComparer.Ordinal);
        var agents = new List<OwnerAgentState>(Agents.Count);
        foreach (var agent in Agents)
        {
            if (agent is null)
                throw HubException.InvalidResponse(read, "agents contains a null entry");
            if (!names.Add(agent.Name))
                throw HubException.InvalidResponse(read, "two agents have one name");
            agents.Add(agent.ToAgentState(read));
        }
        return new OwnerStateSnapshot(Db, Time, agents, UiFeatures);
    }
}
