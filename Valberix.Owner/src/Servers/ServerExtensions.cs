using Valberix.Owner.Reads;

namespace Valberix.Owner.Servers;

/// <summary>
/// The parts of a server's reading and the rules on it, called on the server itself.
/// </summary>
public static class ServerExtensions
{
    /// <summary>The load the server reported.</summary>
    public static ServerLoad ReadLoad(this ServerEntry server) => ServerLoad.Read(server.Load);

    /// <summary>The access the server reported.</summary>
    public static ServerAccess ReadAccess(this ServerEntry server) => ServerAccess.Read(server.Access);

    /// <summary>
    /// The hardening the server reported.
    /// </summary>
    public static HubHardening ReadHardening(this ServerEntry server) => HubHardening.Read(server.Hardening);

    /// <summary>
    /// Forwards to ServerRules.SecurityParts, so the rules there, such as Mac showing only the
    /// private network, apply unchanged.
    /// </summary>
    public static IReadOnlyList<SecurityPart> SecurityParts(this ServerEntry server, ReadingSecurity security, double time) => ServerRules.SecurityParts(server, security, time);

    /// <summary>The words of the job's install code where it has one, otherwise its detail.</summary>
    public static string? ShownDetail(this ServerJob job) => ServerRules.ShownDetail(job);

    /// <summary>The readings of the agents on a Linux server that are behind and are not updated through the hub, reported after the given time where one is given.</summary>
    public static IReadOnlyList<MachineStatus> BehindHelpers(this ServerEntry server, IEnumerable<MachineStatus> readings, bool leads, double? updatedAt = null)
    {
        // Only Linux servers yield anything. Any other kind gives an empty list.
        if (server.Kind != "linux")
        {
            return [];
        }

        // Lists are used as given, and anything else is enumerated once here rather than once per
        // agent.
        IReadOnlyList<MachineStatus> people = readings as IReadOnlyList<MachineStatus> ?? readings.ToList();
        var found = new List<MachineStatus>();

        foreach (var agent in server.Agents)
        {
            // The first reading for each agent is taken. Agents without a reading are skipped.
            var machine = people.FirstOrDefault(r => r.Agent == agent);

            // Agents whose names fail the name check are left out even when they are behind.
            if (machine is { IsBehind: true } && !machine.UpdatesThroughHub(leads) && ServerNames.IsServer(machine.Agent))
            {
                // Without a time every match counts. A reading with no report time counts as 0
                // against the given time.
                if (updatedAt is not { } since || machine.ReportedAt.GetValueOrDefault() > since)
                {
                    found.Add(machine);
                }
            }
        }

        return found;
    }
}

/// <summary>
/// The parts of a machine's status and the rules on it, called on the status itself.
/// </summary>
public static class MachineStatusExtensions
{
    /// <summary>The security the machine reported.</summary>
    public static MachineSecurity ReadSecurity(this MachineStatus machine) => MachineSecurity.Read(machine.Security);

    /// <summary>
    /// The operating system the machine reported.
    /// </summary>
    public static MachineOs ReadOs(this MachineStatus machine) => MachineOs.Read(machine.Os);

    /// <summary>The access the machine reported.</summary>
    public static MachineAccess ReadAccess(this MachineStatus machine) => MachineAccess.Read(machine.Access);

    /// <summary>The things the machine's person still has to do there from its most recent reading.</summary>
    public static MachineNeeds ReadNeeds(this MachineStatus machine) => MachineNeeds.Read(machine.Needs);

    /// <summary>The use agents make of the machine.</summary>
    public static AgentUse ReadUse(this MachineStatus machine) => AgentUse.Read(machine.Use);

    /// <summary>Whether the vault takes callers, or null when the machine's reading is not current.</summary>
    public static bool? BrokerCallers(this MachineStatus machine, double time) => machine.IsCurrent(time) ? machine.ReadSecurity().Vault?.Callers : null;

    /// <summary>Whether the vault creates secrets, or null when the machine's reading is not current.</summary>
    public static bool? BrokerCreates(this MachineStatus machine, double time) => machine.IsCurrent(time) ? machine.ReadSecurity().Vault?.Creates : null;
}
