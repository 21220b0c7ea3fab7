using Valberix.Owner.Servers;

namespace Valberix.Setup.Agents;

/// <summary>The screen shape of one in-flight add-an-agent job (no file text, no API key value).</summary>
public sealed record AddAgentJobProgress(
    string Title, string Words, string ProviderWords,
    IReadOnlyList<ServerStep> Steps, string CurrentStep, string State,
    bool IsOpen, bool CanRetry, bool IsDone);
