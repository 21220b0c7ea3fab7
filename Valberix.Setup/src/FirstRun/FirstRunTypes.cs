/*
 * Holds the shared declarations of first-run setup. These are enums for its steps, pages, uses and
 * VPS phases, string constants for hub choices and setup choice names, and interfaces for the
 * fleet network and for kept records. The interfaces are asynchronous where they reach out, and
 * each call takes a cancellation token that defaults to none.
 */
using Valberix.Setup.Network;

namespace Valberix.Setup.FirstRun;

public enum FirstRunStep { Manager, AiProvider, Servers, Network, Vps, Build }

public static class FleetShapeHub
{
    /// <summary>
    /// A const value is copied into each place that uses it at compile time, so a code that reads
    /// it keeps the old text until that code is rebuilt.
    /// </summary>
    public const string Kept = "fleet_shape";
    public const string Later = "hub_shared_later";
    public const string Rename = "manager_rename";
}

public enum FleetUse { Personal, Business }

public interface IFleetNet
{
    bool IsHeld { get; }
    Task<FleetKeySetup> MakeFleetClientAsync(string accessToken, CancellationToken cancel = default);
    /// <summary>
    /// lifeSeconds is a plain int count of seconds, given alongside the hostname.
    /// </summary>
    Task<string> AuthKeyAsync(string hostname, int lifeSeconds, CancellationToken cancel = default);
    Task<JoinedDevice> JoinedAsync(string hostname, DateTimeOffset since, CancellationToken cancel = default);
    Task<IReadOnlyList<FleetDevice>> DevicesAsync(CancellationToken cancel = default);
    Task DeleteDeviceAsync(string id, CancellationToken cancel = default);
}

/// <summary>
/// The out on T makes the interface covariant: a record of a derived type can stand in for one of
/// its base type. This is allowed because T only comes out, through CutOff.
/// </summary>
public interface IKeptRecord<out T>
{
    Guid Id { get; }
    string Launch { get; }
    DateTimeOffset Began { get; }
    bool Runs { get; }
    T CutOff();
}

public enum ManagerSetupStep { Manager, Provider, Servers, SignIn }

public static class SetupChoiceNames
{
    public const string ManagerName = "firstRunManagerName";
    public const string AiProvider = "firstRunAIProvider";
    public const string ServersStep = "firstRunServersStep";
    public const string Reports = "firstRunErrorReports";
    public const string ReportsWaiting = "firstRunErrorReportsWaiting";
}

public enum SetupControlKind { Card, Button, Link, Field, Paste, Secret, Steps, Checked, Muted, Row, Warning, Bar, Code }

public enum SetupPage { Welcome, ErrorReports, Name, AiProvider, Servers, Network, Key, Cloud, Token, Vps, Installing }

/// <summary>
/// Address is first, so an unset VpsPhase reads Address.
/// </summary>
public enum VpsPhase { Address, Checking, Password, Waiting, Ready, Stopped }
