using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Setup.Agents;

/// <summary>
/// Everything the Agents pages talk about: which page we are on, and which runtime the detail pages act on.
/// </summary>
public sealed record AgentPage(AgentSetupPage Kind, string? Runtime = null)
{
    /// <summary>
    /// Pages built here carry no runtime; the detail pages use the factories below, which always
    /// name one.
    /// </summary>
    public static AgentPage Of(AgentSetupPage kind) => new(kind);

    public static AgentPage Installing(string runtime) => new(AgentSetupPage.Installing, runtime);

    public static AgentPage Switching(string runtime) => new(AgentSetupPage.Switching, runtime);

    public static AgentPage SignIn(string runtime) => new(AgentSetupPage.SignIn, runtime);
}

/// <summary>One agent as the setup pages see it.</summary>
/// <param name="Active">Looked-out-for, or <c>null</c> when nobody has decided.</param>
/// <param name="Placed">Some server is running it.</param>
/// <param name="SignedIn">What its machine says about its account; <c>null</c> when nobody can.</param>
/// <param name="Alive">How the roster judges it; <c>null</c> when the roster has not.</param>
/// <param name="ChatReady">Its runtime's own account, reported back to the Owner; <c>null</c> until it has said.</param>
/// <param name="AtLimit">The roster reports a limit on it right now.</param>
/// <param name="LastSeen">When the Owner host last spoke for it, in Unix seconds.</param>
/// <param name="Provider">Which of the account types it has chosen its model from; <c>null</c> when on a machine sign-in.</param>
/// <param name="AccountUnread">On an account program, but the team has not been read yet.</param>
public sealed record SetupAgent(
    string Name,
    string Role,
    string Runtime,
    bool? Active,
    bool Placed,
    bool? SignedIn,
    string? Alive = null,
    bool? ChatReady = null,
    bool AtLimit = false,
    double? LastSeen = null,
    ModelProvider? Provider = null,
    bool AccountUnread = false)
{
    /// <summary>Whatever we can tell about one agent, without the team's reading.</summary>
    public static SetupAgent Of(MobileAgent row, ServerList servers, MachineList machines) =>
        Of(row, servers, machines, null, false);

    /// <summary>
    /// Whatever we can tell about one agent. The machines' reading wins where it has one: sign-in is a
    /// machine matter, and a server we have seen before knows its own agents better than the roster
    /// does.
    ///
    /// On an account program only, the team's own record of the choice rides along; where the team
    /// has not been read yet, that is flagged rather than guessed.
    /// </summary>
    public static SetupAgent Of(MobileAgent row, ServerList servers, MachineList machines, TeamReading? team, bool accounts)
    {
        // A missing machine list leaves no machine, so sign-in falls back to unknown.
        var machine = machines?.Of(row.Name);
        // A stale reading counts as nobody being able to say, not as its last answer.
        bool? signedIn = machine is { Stale: false } ? machine.SignedIn(row.Runtime) : null;
        // With no server list every agent counts as placed; otherwise only one some server names.
        bool placed = servers is null || servers.ServerOf(row.Name) is not null;

        // Without the Owner's reading there is nothing to distinguish — the account-program
        // Agents page guards against asking, but this must stay safe on its own terms.
        bool onAccount = accounts && ModelProviders.IsAccountProgram(row.Runtime);

        // ChatReady is never filled from the roster here. Any reported limit, whatever its value,
        // counts as at-limit. When the team was read but holds no record for this agent, Provider
        // stays null and AccountUnread false, so OnAccount is false.
        return new SetupAgent(row.Name, row.Role, row.Runtime, row.Active, placed, signedIn,
            row.Alive, null, row.Limit is not null, row.LastSeen,
            // An agent with no account of its own has nothing of this at all — the field
            // explains it rather than failing.
            onAccount ? team?.ModelAccountOf(row.Name)?.Provider : null,
            onAccount && team is null);
    }

    /// <summary>Holds an account, or the team has not said yet.</summary>
    public bool OnAccount => Provider is not null || AccountUnread;

    /// <summary>
    /// Checked the account recently enough to say so. <c>MobileAgent.LastSeen</c> is in Unix seconds,
    /// so the window is local to the agent and never compared against our own clock.
    /// </summary>
    public bool HelperIsRecent(double serverTime) => LastSeen is { } last && serverTime - last is >= -5 and < 60;
}
