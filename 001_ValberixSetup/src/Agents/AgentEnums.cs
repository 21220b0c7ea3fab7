namespace Valberix.Setup.Agents;

public enum AddAccountOutcomeKind { Added, RefusedHere, RefusedOnPage, GenerationChanged }

public enum AddAgentMode { Unsupported, Progress, OtherModels, Adding, Naming, Servers }

public enum AddAgentPressKind { None, Adding, HandedOff }

/// <summary>
/// Shares AddServerPhase's names, except that it starts with Ways and has no Vps or Installed.
/// </summary>
public enum AgentServerPhase { Ways, Providers, Key, Provider, AsksHub, Building, Joining, JoinStopped, HandsOver }

public enum AgentSetupPage { Name, Servers, Server, Provider, Installing, Switching, SignIn, Activate }

public enum OtherModelsPageKind { Choices, Sellers, Address, Key, Model }
