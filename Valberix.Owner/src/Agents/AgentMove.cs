using System;
using System.Collections.Generic;
using System.Linq;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>
/// What the app asks when it moves an agent: the resume line's hash it starts from, the
/// server it moves to, and optionally the runtime and whether the hub is shared.
/// </summary>
public sealed record AgentMoveAsk(string BaseSha256, string Server,
    string? Runtime = null, bool? ShareHub = null);

/// <summary>
/// What the endpoint answers after a move. <c>Sha256</c> is the resume line's hash after the
/// move, and <c>Was</c> is the line it held before it.
/// </summary>
public sealed record AgentMoveReceipt(bool Ok, string RequestId, string Agent, string Server,
    string Runtime, long Job, string Revision, string Sha256, string? Was = null);

/// <summary>
/// What the endpoint answers after sharing an agent's engine on a hub. <c>RootStep</c> says
/// whether the root step was taken.
/// </summary>
public sealed record HubShareReceipt(bool Ok, string RequestId, string Agent, string Server,
    bool HubShared, bool RootStep, string Revision, string Sha256,
    string? Was = null, string? Runtime = null);

public static class MoveMenu
{
    // While held, hub targets that share the hub or need service are not offered.
    public const bool HubMoveHeld = true;
    /// <summary>
    /// A non-To row keeps sending unless every reason it waited is one of these; an empty reason
    /// list counts as all of them, so that row does not send.
    /// </summary>
    static readonly HashSet<string> EndedByAReading = new(StringComparer.Ordinal) { "no_reading", "offline" };

    /// <summary>One server a move menu can show, marked against the server the card is about.</summary>
    public sealed record Row(string Server, bool Mac, bool Hub, bool Here, bool WaitsHere, bool Confirms, bool Service);

    /// <summary>
    /// One row per server: the one the agent runs on first, then the other move targets that
    /// are not hubs, then the hubs. The row of the server the agent waits for is marked
    /// <c>WaitsHere</c>. While <paramref name="held"/>, hub targets that share the hub or need
    /// service are left out.
    /// </summary>
    public static IReadOnlyList<Row> Rows(MoveTargets targets, bool held = HubMoveHeld)
    {
        var waiting = targets.Waiting?.Server;
        var runs = targets.Servers.FirstOrDefault(s => s.Name == targets.Server);
        // When the running server is not in the list, it still gets a plain Here row. When there
        // is no running server, no row is added.
        Row? runningRow = runs is not null ? Of(runs) : targets.Server is not null
            ? new Row(targets.Server, false, false, true, false, false, false)
            : null;
        var others = targets.Servers.Where(s => s.To && s.Name != targets.Server)
            .Where(s => held && s.Hub ? !(s.ShareHub == true) && !s.NeedsService : true)
            .ToList();
        var rows = new List<Row>(others.Count + (runningRow is not null ? 1 : 0));
        if (runningRow is not null) rows.Add(runningRow);
        // Two passes put non-hubs before hubs, and each group keeps its input order.
        foreach (var t in others) if (!t.Hub) rows.Add(Of(t));
        foreach (var t in others) if (t.Hub) rows.Add(Of(t));
        return rows;

        // These marks are never set on the running server's row, so pressing it always does
        // nothing.
        Row Of(MoveTarget t) => new(t.Name, t.IsMac, t.Hub,
            Here: t.Name == targets.Server,
            WaitsHere: t.Name == waiting && t.Name != targets.Server,
            Confirms: t.ShareHub == true && t.Name != targets.Server,
            Service: t.NeedsService && t.Name != targets.Server);
    }

    /// <summary>What a press on this row does -- names the three intents once.</summary>
    public static MovePress Press(Row? row)
    {
        if (row is null || row.Here) return MovePress.Nothing;
        // Confirm is checked before service, so a row that is both asks for confirmation.
        if (row.Confirms) return MovePress.Confirm;
        return row.Service ? MovePress.RootStepFirst : MovePress.Move;
    }

    /// <summary>
    /// Whether the next press must send after a root step. A To row sends when it needs no
    /// service; any other row sends unless every reason it waited is offline / no_reading.
    /// </summary>
    public static bool SendsAfterRootStep(MoveTarget? row)
    {
        if (row is null) return true;
        // All is true on an empty Why, so a non-To row with no reasons does not send.
        return row.To ? !row.NeedsService : !row.Why.All(EndedByAReading.Contains);
    }

    /// <summary>True when the server is the one the agent runs on, or a move target that
    /// waits on nothing.</summary>
    public static bool RefusalEnded(string server, MoveTargets targets) =>
        targets.Server == server || targets.Servers.FirstOrDefault(s => s.Name == server) is { To: true } t
                                 && t.Waits is { Count: 0 };

    /// <summary>
    /// The one line under the card's title naming what a pending move waits on.
    /// Null when there is nothing to say.
    /// </summary>
    public static string? Line(MoveTargets? targets)
    {
        if (targets?.Waiting is not { } w) return null;
        var n = w.Server;
        // Only the first reason is used. No reasons gives the "is ready" line. For example,
        // ["job","turn"] on b gives "Moves to b when b is free".
        return w.Waits.FirstOrDefault() switch
        {
            "turn" => $"Moves to {n} when its turn ends",
            "job"  => $"Moves to {n} when {n} is free",
            "reading" => $"Moves to {n} when {n} answers",
            _      => $"Moves to {n} when {n} is ready",
        };
    }
}
