/*
 * Three enums list the modes, server phases and pages of adding an agent; an unset value of each
 * is its first member.
 */
namespace Valberix.Setup.Agents;

public enum AddAgentMode { Unsupported, Progress, OtherModels, Adding, Naming, Servers }

public enum AgentServerPhase { Ways, Providers, Key, Provider, AsksHub, Building, Joining, JoinStopped, HandsOver }

public enum AgentSetupPage { Name, Servers, Server, Provider, Installing, Switching, SignIn, Activate }
