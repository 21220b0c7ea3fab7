using Valberix.Owner.Agents;
using Valberix.Owner.Reads;

namespace Valberix.Setup.Agents;

/// <summary>Decisions for adding or sharing the full agent setup flow.</summary>
public static partial class AgentSetupFlow
{
    /// <summary>
    /// A fleet view must offer every one of these features before the chat builds any setup for an
    /// agent.
    /// </summary>
    public static readonly IReadOnlyList<string> Features =
    [
        "servers",
        "machine_signin",
        "agent_setup",
        "machines",
    ];

    /// <summary>
    /// This order is the order the bar shows, and InstallBar reports the running step as an index
    /// into it.
    /// </summary>
    public static readonly IReadOnlyList<(string Step, string Title)> InstallSteps =
    [
        ("user", "User"),
        ("runtime", "AI provider"),
        ("checkout", "Checkout"),
        ("service", "Service"),
        ("sign_in", "Sign-in"),
    ];

    public static readonly IReadOnlyList<(string Step, string Title)> PrepareSteps =
    [
        ("runtime", "AI provider"),
        ("sign_in", "Sign-in"),
    ];

    public static readonly IReadOnlyList<(string Step, string Title)> RemoveSteps =
    [
        ("service", "Its service"),
        ("files", "Its files"),
        ("user", "Its account"),
    ];

    /// <summary>
    /// Used when the run has no sign-in step. Here checkout comes before the AI provider.
    /// </summary>
    public static readonly IReadOnlyList<(string Step, string Title)> AccountInstallSteps =
    [
        ("user", "User"),
        ("checkout", "Checkout"),
        ("runtime", "AI provider"),
        ("service", "Service"),
    ];

    public const string ServerFeature = "manager_server";

    public static bool Places(SetupAgent agent, IReadOnlyList<string> features, bool placing)
        => features.Contains(ServerFeature) && (!agent.Placed || placing && !Runs(agent));

    public static bool FillsWindow(SetupAgent agent, IReadOnlyList<string> features, bool placing)
        => agent is not null && Shows(agent, features, placing) && Places(agent, features, placing);

    public static bool Runs(SetupAgent agent) =>
        agent.Placed && agent.SignedIn == true && (agent.Alive ?? "").Split(',').Contains("manager");

    public static bool AddingEnds(SetupAgent agent, IReadOnlyList<string> features, bool placing = false) =>
        agent is null || !Shows(agent, features, placing) && (agent.OnAccount || agent.ChatReady != false);

    public static bool IsFree(ServerEntry server) =>
        server.Available && server.Agents.Count is 0 && !server.Hub;

    public static bool ChatStarts(SetupAgent agent, double serverTime, bool fresh) =>
        agent is not null && fresh && agent.ChatReady == false && !agent.AtLimit && agent.HelperIsRecent(serverTime);

    /// <summary>The install or removal job recorded for an agent (an earlier one shows as finished, not current).</summary>
    public static ServerJob Job(string agent, ServerEntry server, bool active = false)
    {
        var job = server?.Job;
        if (job is null || job.Agent != agent)
        {
            return null;
        }

        // With active set, a closed install is hidden; a closed remove or prepare is still
        // returned.
        return active && job.Kind == "install" && !job.IsOpen
            ? null
            : job;
    }

    public static IReadOnlyList<(string Step, string Title)> Steps(ServerJob job, bool onMac = false)
    {
        if (job.Kind is "prepare")
        {
            return PrepareSteps;
        }

        // The "or" belongs to the pattern, so this is HasNoSignIn and (install or rename).
        var syncing = job.HasNoSignIn && job.Kind is "install" or "rename";
        if (syncing)
        {
            var titles = AccountInstallSteps.ToDictionary(s => s.Step, s => s.Title);
            // Keeps the server's order and drops ids that are not known. For example
            // ["checkout","sign_in","user"] gives Checkout, User.
            List<(string Step, string Title)> rows = job.StepList is { } list
                ? list.Where(titles.ContainsKey).Select(id => (Step: id, Title: titles[id])).ToList()
                : AccountInstallSteps.ToList();
            // On a Mac there is no user step, so the user row is always dropped there.
            return onMac ? rows.Where(s => s.Step != "user").ToList() : rows;
        }

        var steps = job.Kind is "remove" ? RemoveSteps : InstallSteps;
        return onMac ? steps.Where(s => s.Step != "user").ToList() : steps;
    }

    /// <summary>
    /// The steps and the one that is running, as a progress bar reads them.
    /// </summary>
    public static (IReadOnlyList<string> Streets, int? Running)? InstallBar(ServerJob job, bool onMac)
    {
        if (job is null)
        {
            // With no job, the bar shows the full install list and no running step.
            return (InstallSteps.Where(s => !onMac || s.Step != "user").Select(s => s.Title).ToList(), null);
        }

        // Remove and rename runs get no bar at all.
        if (job.Kind is not ("install" or "prepare"))
        {
            return null;
        }

        var steps = Steps(job, onMac);
        int? running = null;
        // Only a running job marks a step. A step id that is not in the list leaves running null.
        if (job.State == "running")
        {
            for (var i = 0; i < steps.Count; i++)
            {
                if (steps[i].Step == job.Step)
                {
                    running = i;
                    break;
                }
            }
        }

        return (steps.Select(s => s.Title).ToList(), running);
    }

    /// <summary>How far along the bar includes the small step that runs between two streets.</summary>
    public static int? BarPart(int? running, int? furthest) =>
        running is not { } now ? furthest : Math.Max(now, furthest ?? now);

    public static string Installing(string provider, string server) => $"Installing {provider} on {server}";

    /// <summary>Which page the chat panel should show right now, from what the server and the account know.</summary>
    public static AgentPage Page(string runtime, ServerJob job, MachineStatus machine, string switchingTo)
    {
        // An open job wins over every other page. It shows sign-in only while it waits on the
        // owner.
        if (job is not null && job.IsOpen)
        {
            var program = job.Runtime ?? runtime;
            if (job.State is not "needs_owner")
            {
                return AgentPage.Installing(program);
            }

            return AgentPage.SignIn(program);
        }

        if (machine?.Login is { IsOpen: true } login)
        {
            return AgentPage.SignIn(login.Runtime);
        }

        if (switchingTo is { } chosen)
        {
            // A failed prepare for the provider just chosen goes back to the provider page and is
            // not shown as switching.
            if (job?.Kind == "prepare" && job.State is "failed" && job.Runtime == chosen)
            {
                return AgentPage.Of(AgentSetupPage.Provider);
            }

            // With no machine, null differs from chosen, so the switching page shows.
            if (chosen != runtime || machine?.SettingsPending == true || machine?.Runtime.Name != chosen)
            {
                return AgentPage.Switching(chosen);
            }
        }

        return SignedIn(runtime, machine) ? AgentPage.Of(AgentSetupPage.Activate) : AgentPage.Of(AgentSetupPage.Provider);
    }

    /// <summary>An owner account says when its agent is ready, elsewhere.</summary>
    public static AgentPage AccountPage(ServerJob job, string runtime) =>
        job is not null && job.IsOpen ? AgentPage.Installing(job.Runtime ?? runtime) : AgentPage.Of(AgentSetupPage.Activate);

    public static bool SignedIn(string runtime, MachineStatus machine) =>
        machine is not null && machine.Stale != true && machine.Runtime.Name == runtime && machine.Runtime.SignedIn == true;

    /// <summary>
    /// Why the run stopped, in terms the owner did anything about, or <c>null</c> to say nothing. The
    /// sign-in's own warning when it has one; otherwise the failed run's reason, or nothing at all.
    /// </summary>
    public static string Stopped(string runtime, ServerJob job, MachineStatus machine, ModelProvider? provider = null)
    {
        if (provider is null && SignedIn(runtime, machine))
        {
            return null;
        }

        // The login's own reason comes before the line's generic wording.
        if (provider is null && machine is not null && SignIn.Line(machine, working: false) is { Warn: true } asks)
        {
            return machine.Login?.Reason ?? asks.Says;
        }

        // Only a failed run explains itself. A timed-out failure, or a null TimedOut read as not
        // timed out, decides this: timed out says nothing.
        if (job is not { State: "failed", TimedOut: not true })
        {
            return null;
        }

        if (provider is { } chosen)
        {
            return job.CodeName switch
            {
                "install_offline" => $"{chosen.Label()} did not install: {job.NameMap?.GetValueOrDefault("server") ?? machine?.Machine ?? "its server"} could not reach the internet.",
                "install_failed" => $"{chosen.Label()} did not install.",
                _ => Offline(job.Detail, runtime, machine?.Machine, chosen) ?? Trimmed(job.Detail) ?? "The install stopped.",
            };
        }

        return Offline(job.Detail, runtime, machine?.Machine) ?? Trimmed(job.Detail) ?? "The install stopped.";
    }

    /// <summary>A run that lost the server's connection, in words of the same shape as the rest of the flow.</summary>
    internal static string Offline(string detail, string runtime, string server, ModelProvider? provider = null) =>
        detail is not null && new[] { "ETIMEDOUT", "ECONNRESET", "EAI_AGAIN" }.Any(detail.Contains)
            ? $"{provider?.Label() ?? SignIn.ProviderName(runtime)} did not install: {server ?? "its server"} could not reach the internet."
            : null;

    /// <summary>The detail as the server sent it, without the retry tail it appends.</summary>
    internal static string Trimmed(string detail)
    {
        var text = detail?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Tails are tried in this order, and each can come off once. So "Disk full. Try again. Try
        // again in Fleet." becomes "Disk full.".
        foreach (var tail in new[] { "Try again in Fleet.", "Try again in Valberix.", "Try again." })
        {
            if (text.EndsWith(tail, StringComparison.Ordinal))
            {
                text = text[..^tail.Length].Trim();
            }
        }

        // A detail that was only a tail gives null, not an empty string.
        return text.Length is 0 ? null : text;
    }

    public enum Start { InstallAgain, SignIn, Activate, Prepare }

    /// <summary>Choosing a different AI provider prepares that login; the current one resumes where it stopped.</summary>
    public static bool SignsIn(this Start start) => start is not Start.Activate;

    /// <summary>Where the chat picks up when the owner asks it to carry on.</summary>
    public static Start StartOf(string chosen, string runtime, ServerJob job, MachineStatus machine) =>
        chosen != runtime
            ? Start.Prepare
            : SignedIn(runtime, machine)
                ? Start.Activate
                : job is { Kind: "install", State: "failed" }
                    ? Start.InstallAgain
                    : Start.SignIn;

    /// <summary>Whether the sign-in page should open the provider's own page without a button press.</summary>
    public static bool OpensByItself(bool askedHere, bool opened, Uri link) => askedHere && !opened && link is not null;

    /// <summary>The line the owner needs first, in the same wording the page already uses.</summary>
    public static string Blocker(MachineVerification result)
    {
        // The first item that is required and not ok. An item whose Required is null is never a
        // blocker.
        var item = result?.Items.FirstOrDefault(i => i.Required == true && i.State != "ok");
        if (item is null)
        {
            return null;
        }

        if (item.Kind is "account")
        {
            // The account wording comes first. The item's own detail is used only when there is
            // none.
            var says = item.CodeName is { } code ? ModelAccountWords.Check(code, item.NameMap) : null;
            if (says is not null)
            {
                return says;
            }

            var text = item.Detail.Trim();
            return text.Length is 0 ? null : text;
        }

        var detail = item.Detail.Trim();
        // The Ref "disk_space" gives "Disk Space". Each word has its first letter raised and the
        // rest lowered.
        var name = string.Join(' ', item.Ref.Replace('_', ' ').Split(' ').Select(Capital));
        return detail.Length is 0 ? $"{name} did not pass." : $"{name}: {detail}";
    }

    private static string Capital(string word) =>
        word.Length is 0 ? word : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();
}
