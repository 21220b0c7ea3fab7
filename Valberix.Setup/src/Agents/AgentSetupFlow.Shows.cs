namespace Valberix.Setup.Agents;

public static partial class AgentSetupFlow
{
    /// <summary>
    /// Whether the setup flow has something to show for the agent: the fleet offers every feature the flow needs, and
    /// the agent is being placed or does not run as the manager yet.
    /// </summary>
    public static bool Shows(SetupAgent agent, IReadOnlyList<string> features, bool placing) =>
        agent is not null && Features.All(features.Contains) && (placing || !Runs(agent));
}
