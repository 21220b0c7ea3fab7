/*
 * Enums for installing servers: where a server stands at its provider, outcomes, stages, hub
 * answers, causes, error kinds and stops, step ids, how commands run and which checkout a machine
 * gets. None sets values, so each member's number is its position from zero.
 */
namespace Valberix.Setup.Install;

/// <summary>
/// NotKnown comes first, so it is what an unset AtProvider holds.
/// </summary>
public enum AtProvider { NotKnown, Nothing, LeftBehind, Server }

/// <summary>
/// BuildOutcome and InstallOutcome share Running, Stopped, Cancelled and Interrupted but are
/// separate types, so moving between them needs an explicit mapping.
/// </summary>
public enum BuildOutcome { Running, Joined, Stopped, Cancelled, Interrupted }

public enum BuildStage { Making, Joining }

public enum HubRead { Serves, Refuses, Silent }

public enum InstallCause
{
    NeedsRoot, SystemNotSupported, NoSystemd, HubNoAnswer, CodeNotFetched, JoinCodeRefused, JoinCodeExpired,
    ServerNameRefused, ServerNameUnread, HubBusy, PrivateNetwork, Firewall, AgentUsers, Vault, Updates, Packages,
    Service, HubClaim, AgentProgram, Homebrew, WrongMacUser, Other,
}

public enum InstallErrorKind { CannotStart, Step, NotRoot, TimedOut, NoClaimCode, NoChecklist, CheckStopped, NeedsPassword }

public enum InstallJob { Hub, Join }

public enum InstallKind { Hub, Join, Mac }

public enum InstallOutcome { Running, Done, Stopped, Cancelled, Interrupted }

public enum InstallStepId { Read, Network, Code, Plan, Start, WaitClaim, Claim, WaitReady, Verify, Join, Order, Other }

/// <summary>
/// InstallStop splits the password case into sudo and SSH members, where InstallErrorKind has a
/// single NeedsPassword.
/// </summary>
public enum InstallStop
{
    CannotStart, InstallerStopped, ServerUnreached, LoginRefused, StepFailed, HubNotOurs, NotRoot, TimedOut, NoClaimCode,
    NoChecklist, CheckStopped, NeedsSudoPassword, NeedsSshPassword, NetworkKeyRefused, HubRefused, HubUnreached,
    MacRefused, MacUnreachable, MacUnreadable, Other,
}

public enum MachineCheckout { Hub, LinuxWorker, MacWorker }

public enum ProgressState { Waiting, Running, Done, Failed }

public enum RecordStepState { Running, Done, Failed }

public enum Runs { Login, Root, RootWithPassword }

public enum ServersStep { One, Two, Each, Fresh }
