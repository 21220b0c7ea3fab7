using System;
using System.Collections.Generic;
using System.Text.Json;
using Valberix.Core;

namespace Valberix.Setup.Agents;

/// <summary>
/// What a manager's page says about its hub in the owner's words, whichever call
/// failed and whichever page asked. Shared by the machine step and the agent
/// pages, so their words agree to the comma (workspace rule 7) and do not copy
/// the first page about itself.
/// </summary>
public static class HubWords
{
    public const string DidNotAnswer = "Your hub did not answer.";

    public const string RefusedRead = "Your hub refused this read.";

    public const string NotReadable = "Your hub answered something this app could not read.";

    public const string NotAnAddress = "That is not a hub address.";

    /// <summary>
    /// at must carry its own leading space, as Of builds it.
    /// </summary>
    public static string NotServed(string at) =>
        "Your hub answered" + at + ", and it does not serve its pages to this PC.";

    public static string NotAHub(string at) =>
        "Something answered" + at + ", but it is not a Valberix hub.";

    public static string Of(Exception error, Uri hub)
    {
        // The port shows only when it is not the scheme's default. An https hub on 8443 gives
        // host:8443; on 443 it gives the host alone.
        string at = " at " + (hub.IsDefaultPort ? hub.Host : hub.Host + ":" + hub.Port);
        // Arm order matters. The 403 and 404 arms must come before the general Refusal arm, or
        // every status would read as a refused read. A JsonException counts as unreadable, and any
        // other exception reads as no answer.
        return error switch
        {
            // The exact words the hub client uses, answered by this app's own
            // page rather than quoted from a screen that is not this one
            HubException h when h.Kind == HubErrorKind.InvalidAddress => NotAnAddress,
            HubException h when h.Kind == HubErrorKind.InvalidResponse => NotReadable,
            HubException h when h.Kind == HubErrorKind.Refusal && h.Status == 403 => NotServed(at),
            HubException h when h.Kind == HubErrorKind.Refusal && h.Status == 404 => NotAHub(at),
            HubException h when h.Kind == HubErrorKind.Refusal => RefusedRead,
            JsonException => NotReadable,
            _ => DidNotAnswer
        };
    }
}

/// <summary>
/// What the account has recorded for one assistant—and, for the one page that
/// sums the owner's whole team, what that team has used: the account's ledger
/// and each machine's own, read from whichever machine kept them. Whichever
/// file it is, it is never this PC's own use: counted here means counted for a
/// person (428).
/// </summary>
public sealed record AgentReading(
    SetupAgent Agent,
    IReadOnlyList<string> Features,
    double Time,
    Valberix.Owner.Reads.ServerList? Servers,
    Valberix.Owner.Reads.MachineList? Machines,
    Valberix.Owner.Reads.TeamReading? Team = null)
{
    /// Where this read put <paramref name="agent"/>'s own server—the one the
    /// first-run step reads to take it over. Null until the account holds it,
    /// so a page that shows it can only say what the account says.
    public Valberix.Owner.Reads.ServerEntry? Server(string agent) => Servers?.ServerOf(agent);

    /// Whichever machine has been bound to this assistant and said whether it
    /// has been: whatever the account has recorded about a machine is there,
    /// and a machine nothing has read since binding is there as not-read.
    /// Null is not about the server—it is the account's own list not having
    /// been read this time, which a page answers with the older words.
    public Valberix.Owner.Reads.MachineStatus? Machine(string agent) => Machines?.Of(agent);
}

/// <summary>
/// Why the account's own week is stopped from the manager's page—and only
/// because the account would refuse it. It says nothing about the server: a
/// sign-in a machine has not yet made is not one of the account's four ways to
/// refuse, and writing past those would spend a token to be told no (419).
/// </summary>
public sealed record ActivationStop(string Why);
