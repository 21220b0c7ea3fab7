/*
 * Enums for adding a server, login prompt kinds and reach sources; None defaults.
 */
namespace Valberix.Setup.Servers;

public enum AddServerPhase { Providers, Key, Provider, AsksHub, Building, Vps, Joining, JoinStopped, HandsOver, Installed }

public enum LoginPromptKind { None, PasswordOrKey, KeysOnly, SudoPassword }

public enum ReachSource { None, Kept, FleetRecord, OwnerEntered }
