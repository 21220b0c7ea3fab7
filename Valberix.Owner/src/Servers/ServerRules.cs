using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Servers;

/// <summary>
/// The rules about servers that the screens apply: the features the hub offers, server and agent names, the state of a
/// server, the words behind its jobs and how it is kept against break-ins.
/// </summary>
public static class ServerRules
{
    /// <summary>
    /// The feature that makes the hub manage agents on its servers. Without it a server still takes its agents.
    /// </summary>
    public const string Feature = "servers";

    /// <summary>
    /// The feature that prepares a new server by itself, checked alone, before any agent moves in.
    /// </summary>
    public const string PrepareFeature = "server_prepare";

    /// <summary>
    /// The feature that creates the server account from a name. Without it the hub asks for the account name.
    /// </summary>
    public const string NamesFeature = "server_names";

    /// <summary>
    /// The feature that sets up the Mac user accounts. Without it the hub asks for the commands to run.
    /// </summary>
    public const string MacSetupFeature = "mac_setup";

    /// <summary>
    /// The feature that picks the AI for each server.
    /// </summary>
    public const string AiChoiceFeature = "server_ai_choice";

    /// <summary>
    /// State compares against these words to pick a server's mark, so changing one changes which
    /// mark is drawn as well.
    /// </summary>
    public const string LastReading = "Last reading";

    public const string Connected = "Connected";

    public const string UpdateAvailable = "Update available";

    /// <summary>
    /// Both the words of a stalled updates part and the test that lists it apart from the parts
    /// that are off.
    /// </summary>
    public const string Stalled = "Stalled";

    /// <summary>Seventy two hours: how long after the last upgrade automatic updates count as stalled.</summary>
    public const double UpdatesStalled = 72.0 * 3600.0;

    /// <summary>
    /// True when the hub needs the account name asked for. No feature list at all counts as asking.
    /// </summary>
    public static bool AsksName(IReadOnlyList<string>? features) => features == null || !features.Contains(NamesFeature);

    /// <summary>True when the hub sets up Mac user accounts itself, so it offers to run the setup commands.</summary>
    public static bool SetsUpMacs(IReadOnlyList<string>? features) => features != null && features.Contains(MacSetupFeature);

    /// <summary>True when the hub picks the AI for each server.</summary>
    public static bool ChoosesAi(IReadOnlyList<string>? features) => features != null && features.Contains(AiChoiceFeature);

    /// <summary>The name of a provider: Claude Code, Codex, Grok Build.</summary>
    public static string ProviderName(string runtime) => runtime switch
    {
        "claude" => "Claude Code",
        "codex" => "Codex",
        "grok" => "Grok Build",
        _ => AgentBook.Capitalized(runtime),
    };

    /// <summary>The label shown for a provider: the model server is shown as the own provider.</summary>
    public static string ProviderLabel(string label) => label == "Model server"
        ? ModelProviders.Label(ModelProvider.Own)
        : label;

    /// <summary>A name no server has.</summary>
    public static string SuggestedName(IReadOnlyCollection<string> taken)
    {
        var names = new HashSet<string>(taken, StringComparer.Ordinal);

        // The loop tries Count + 1 names, more than there are taken names, so one is always free.
        // With server-2 and server-3 taken, it tries 2 to 4 and returns server-4.
        for (var number = 2; number <= names.Count + 2; number++)
        {
            var candidate = $"server-{number}";

            if (!names.Contains(candidate))
            {
                return candidate;
            }
        }

        return "server-new";
    }

    /// <summary>
    /// Finds the ids that were renamed: an id gone since before whose server now holds one id that is new.
    /// Yields the old id to the new id, only when each side holds a single such id on that server.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Renames(IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after)
    {
        var was = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // Groups every id now present by its server, so a server can be checked for holding
        // exactly one id.
        foreach (var (id, server) in after)
        {
            // Ids without a server can never pair with another id.
            if (!string.IsNullOrEmpty(server))
            {
                if (!was.TryGetValue(server, out var ids))
                {
                    was[server] = ids = [];
                }

                ids.Add(id);
            }
        }

        var went = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // Only ids that are absent from after count as gone.
        foreach (var (id, server) in before)
        {
            if (!after.ContainsKey(id) && !string.IsNullOrEmpty(server))
            {
                if (!went.TryGetValue(server, out var ids))
                {
                    went[server] = ids = [];
                }

                ids.Add(id);
            }
        }

        var renames = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var (server, ids) in went)
        {
            // A rename needs one gone id and one present id on the same server, and the present id
            // must be new. With a: s1 before and b: s1 after, this gives a to b. If s1 also kept
            // an id c, now holds two ids and nothing is paired.
            if (ids.Count == 1 && was.TryGetValue(server, out var now) && now.Count == 1 && !before.ContainsKey(now[0]))
            {
                renames[ids[0]] = now[0];
            }
        }

        return renames;
    }

    /// <summary>The reason a server name cannot be used, or null when it can.</summary>
    public static string? NameProblem(string name, IReadOnlyCollection<string> taken)
    {
        if (!ServerNames.IsServer(name))
        {
            return "Use 2 to 31 characters: a-z, 0-9 and -, starting with a letter.";
        }

        return taken.Contains(name) ? "A server has this name." : null;
    }

    /// <summary>
    /// Why a server cannot take an agent, for the code the hub gave.
    /// </summary>
    public static string Reason(string code) => code switch
    {
        "hub_machine" => "It is the hub's server.",
        "has_agent" => "It takes another agent once Valberix there is updated.",
        "no_service" => "It did not join with a join line, so it has no server service.",
        "no_reading" => "Its server service sent no reading yet.",
        "offline" => "Its server service sent no reading in the last 10 minutes.",
        "busy" => "It works on an agent now.",
        "fix_holder" => "An agent there has full control of it.",
        "door_caller" => "The agent there manages your servers, so it runs alone.",
        "manager_alone" => "The fleet manager runs there, and it runs alone.",
        _ => "It cannot take an agent now.",
    };

    /// <summary>The state word of a server and whether it is set up wrong. Without a fresh reading it is the last reading.</summary>
    public static (string Words, bool Wrong) State(ServerEntry server, IReadOnlyList<HealthHelper> helpers, double time, bool fresh, AgentBook? names = null)
    {
        // A reading that is not fresh shows only as the last reading and is never marked wrong,
        // whatever job it holds.
        if (!fresh)
        {
            return (LastReading, false);
        }

        var book = names ?? AgentBook.Empty;

        var job = server.Job;

        // Jobs are checked before the connection, so a queued or running job shows even while the
        // server is not answering.
        if (job?.Kind == "install" && job.Agent is { } installAgent)
        {
            var agent = book.Label(installAgent);

            switch (job.State)
            {
                case "needs_owner":
                    return ("Sign-in needed", true);

                case "queued":
                case "running":
                    return ($"Installing {agent}…", false);

                default:

                    // A failed install counts only while the agent is still listed on the server.
                    // Otherwise the state falls through to the connection.
                    if (job.State == "failed" && server.Agents.Contains(installAgent))
                    {
                        return ($"Install of {agent} failed", true);
                    }

                    break;
            }
        }

        if (job?.Kind == "remove" && job.Agent is { } removeAgent)
        {
            var agent = book.Label(removeAgent);

            switch (job.State)
            {
                case "queued":
                case "running":
                    return ($"Removing {agent}…", false);

                case "failed":
                    return ($"Removal of {agent} failed", true);
            }
        }

        if (job?.Kind == "prepare" && job.Agent is { } prepareAgent)
        {
            var agent = book.Label(prepareAgent);

            switch (job.State)
            {
                case "needs_owner":
                    return ("Sign-in needed", true);

                case "queued":
                case "running":
                    return ($"Preparing {ProviderName(job.Runtime ?? "")} for {agent}…", false);
            }
        }

        // Reached only when no job state applies.
        if (!MachineConnection.Of(server, helpers, time, fresh).IsConnected)
        {
            return ("Not answering", true);
        }

        // An update shows only for a current reading that says false. A missing value stays
        // Connected.
        if (server.Reading is { } reading && reading.IsCurrent(time) && reading.Current == false)
        {
            return (UpdateAvailable, false);
        }

        return (Connected, false);
    }

    /// <summary>The mark a state is drawn with, or null where no mark is drawn at all.</summary>
    public static ServerMark? Mark((string Words, bool Wrong) state)
    {
        // The order matters. Wrong comes before the update and working checks, so a failed job
        // gets the attention mark.
        if (state.Words == Connected)
        {
            return null;
        }

        if (state.Wrong)
        {
            return ServerMark.Attention;
        }

        if (state.Words == UpdateAvailable)
        {
            return ServerMark.Update;
        }

        // The working states are the ones State builds with a trailing ellipsis.
        if (state.Words != LastReading && state.Words.EndsWith("…", StringComparison.Ordinal))
        {
            return ServerMark.Working;
        }

        return ServerMark.Unknown;
    }

    /// <summary>The words that tell where a job stands.</summary>
    public static string JobWords(ServerJob job, AgentBook? names = null)
    {
        var book = names ?? AgentBook.Empty;
        // The fallback is capitalized, so it also reads at the start of a sentence.
        var agent = job.Agent != null ? book.Label(job.Agent) : "The agent";

        if (job.Kind == "remove")
        {
            return RemovalWords(job, agent);
        }

        var prepare = job.Kind == "prepare";
        // A label from the job wins over the name derived from its runtime.
        var provider = job.ProviderLabelText is { } label ? ProviderLabel(label) : ProviderName(job.Runtime ?? "");

        switch (job.State)
        {
            case "queued":
                return (prepare ? $"The server starts to prepare {provider} in a few seconds." : $"The server starts the install of {agent} in a few seconds.");

            // The job's own detail replaces the default done sentence.
            case "done":
                return job.Detail ?? (prepare ? $"{provider} is ready for {agent}." : $"{agent} runs on its server.");

            case "canceled":
                return prepare ? $"The preparation of {provider} ended: the server left Valberix." : $"The install of {agent} ended: the server left Valberix.";
        }

        // For any other state an install code line or detail is shown before the step words.
        var shown = ShownDetail(job);

        if (!string.IsNullOrEmpty(shown))
        {
            return shown!;
        }

        return job.Step switch
        {
            "user" => $"The OS user of {agent} on the server.",
            "runtime" => prepare ? $"{provider} on the server." : $"The provider of {agent}.",
            "checkout" => $"The checkout of {agent}.",
            "service" => $"The service of {agent}.",
            "sign_in" => $"The sign-in of {(prepare ? provider : agent)}.",
            _ => prepare ? $"The preparation of {provider}." : $"The install of {agent}.",
        };
    }

    /// <summary>
    /// The removal counterpart of JobWords. Queued, done and canceled have fixed words, and
    /// otherwise the detail wins over the step words.
    /// </summary>
    public static string RemovalWords(ServerJob job, string agent) => job.State switch
    {
        "queued" => $"The server starts to remove {agent} in a few seconds.",
        "done" => job.Detail ?? $"{agent} is removed from its server.",
        "canceled" => $"The removal of {agent} ended: the server left Valberix.",
        _ when !string.IsNullOrEmpty(job.Detail) => job.Detail!,
        _ => job.Step switch
        {
            "service" => $"The service of {agent}.",
            "files" => $"The files of {agent}.",
            "user" => $"The OS user of {agent} on the server.",
            _ => $"The removal of {agent}.",
        },
    };

    /// <summary>The words for one install code and its names.</summary>
    public static string? InstallLine(string code, IReadOnlyDictionary<string, string> names)
    {
        // Missing names become empty text rather than failing.
        var provider = names.TryGetValue("provider", out var p) ? ProviderLabel(p) : "";
        var machine = names.TryGetValue("server", out var m) ? m : "";

        // An unknown code gives null, so ShownDetail falls back to the job's detail.
        return code switch
        {
            "install_looking" => $"Looking for {provider}.",
            "install_installing" => $"Installing {provider}.",
            "install_offline" => $"{provider} did not install: {machine} could not reach the internet. Try again when it can.",
            "install_failed" => $"{provider} did not install. Try again.",
            _ => null,
        };
    }

    /// <summary>The words of the job's install code where it has one, otherwise its detail.</summary>
    public static string? ShownDetail(ServerJob job)
    {
        if (job.CodeName is { } code && InstallLine(code, job.NameMap ?? EmptyNames) is { } line)
        {
            return line;
        }

        return job.Detail;
    }

    /// <summary>The steps a job is shown in. On a Mac there is no user step.</summary>
    public static IReadOnlyList<ServerStep> Steps(ServerJob job, bool onMac = false)
    {
        if (job.Kind == "prepare")
        {
            return PrepareSteps;
        }

        IReadOnlyList<ServerStep> steps;

        // Installs and renames without a sign-in use the account steps, which have no sign-in
        // step.
        if (job.HasNoSignIn && (job.Kind is "install" or "rename"))
        {
            // Keeps the job's own order and drops ids with no known title.
            if (job.StepList is { } ids)
            {
                var titles = AccountInstallSteps.ToDictionary(s => s.Id, s => s.Title, StringComparer.Ordinal);
                steps = ids.Where(titles.ContainsKey).Select(id => new ServerStep(id, titles[id])).ToList();
            }
            else
            {
                steps = AccountInstallSteps;
            }
        }
        else
        {
            steps = job.Kind == "remove" ? RemoveSteps : InstallSteps;
        }

        // Prepare steps returned above never hold a user step, so only the others are filtered.
        return onMac ? steps.Where(s => s.Id != "user").ToList() : steps;
    }

    private static readonly IReadOnlyDictionary<string, string> EmptyNames = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The kinds of server the machine can be set up as: Linux with a join line, Mac with a setup command.</summary>
    public static readonly IReadOnlyList<string> Kinds = ["linux", "mac"];

    /// <summary>The steps an agent is installed on a server in.</summary>
    public static readonly IReadOnlyList<ServerStep> InstallSteps =
    [
        new("user", "User"),
        new("runtime", "AI provider"),
        new("checkout", "Checkout"),
        new("service", "Service"),
        new("sign_in", "Sign-in"),
    ];

    /// <summary>The steps a prepare is set up in.</summary>
    public static readonly IReadOnlyList<ServerStep> PrepareSteps =
    [
        new("runtime", "AI provider"),
        new("sign_in", "Sign-in"),
    ];

    /// <summary>The steps an agent is removed from a server in.</summary>
    public static readonly IReadOnlyList<ServerStep> RemoveSteps =
    [
        new("service", "Its service"),
        new("files", "Its files"),
        new("user", "Its account"),
    ];

    /// <summary>The steps an account is installed in.</summary>
    public static readonly IReadOnlyList<ServerStep> AccountInstallSteps =
    [
        new("user", "User"),
        new("checkout", "Checkout"),
        new("runtime", "AI provider"),
        new("service", "Service"),
    ];

    /// <summary>The words behind a provider on a server: not installed, its version, signed in or not.</summary>
    public static string ProviderWords(ReadingRuntime? runtime)
    {
        // An empty version counts the same as no provider at all.
        if (runtime == null || string.IsNullOrEmpty(runtime.Version))
        {
            return "Not installed";
        }

        return runtime.SignedIn switch
        {
            true => $"{runtime.Version} · Signed in",
            false => $"{runtime.Version} · Not signed in",
            null => $"{runtime.Version} · Sign-in not reported",
        };
    }

    /// <summary>The mark a server provider is pointed out with.</summary>
    public static MarkState ProviderMark(ReadingRuntime? runtime)
    {
        if (runtime == null || string.IsNullOrEmpty(runtime.Version))
        {
            return MarkState.Bad;
        }

        return runtime.SignedIn switch
        {
            true => MarkState.Good,
            false => MarkState.Bad,
            _ => MarkState.Unknown,
        };
    }

    /// <summary>On, Off, or Not reported.</summary>
    public static string OnOffWords(bool? value) => value switch
    {
        true => "On",
        false => "Off",
        _ => "Not reported",
    };

    /// <summary>The words behind the protections that are off.</summary>
    public static string OffWords(IReadOnlyList<string> names) => string.Join(", ", names) + " off";

    /// <summary>The words behind how a server is kept against break-ins.</summary>
    public static string OffWords(IReadOnlyList<SecurityPart> parts)
    {
        // Stalled parts are listed after the plain off ones. Firewall off with updates stalled
        // gives "Firewall off, Security updates stalled". Two plain off parts share one "off":
        // "Private network, Firewall off".
        var off = parts.Where(p => p.On == false).ToList();

        var words = off.Where(p => p.Words != Stalled).Select(p => p.Name).ToList();
        var sentences = new List<string>();

        if (words.Count > 0)
        {
            sentences.Add(OffWords(words));
        }

        foreach (var part in off)
        {
            if (part.Words == Stalled)
            {
                sentences.Add($"{part.Name} stalled");
            }
        }

        return string.Join(", ", sentences);
    }

    /// <summary>Each way a server is kept against break-ins: on, off, stalled, or not reported.</summary>
    public static IReadOnlyList<SecurityPart> SecurityParts(ServerEntry server, ReadingSecurity security, double time)
    {
        var parts = new List<SecurityPart>
        {
            new("Private network", security.Tailscale, OnOffWords(security.Tailscale)),
        };

        // A Mac reports only the private network.
        if (!server.IsMac)
        {
            // Updates count as stalled only while automatic updates are on and the last upgrade is
            // more than 72 hours old. They are then shown as off.
            var stalled = security.UnattendedUpgrades == true && security.UpgradedAt is { } upgradedAt && time - upgradedAt > UpdatesStalled;

            var updates = stalled
                ? Stalled
                : security.UnattendedUpgrades == true ? "Automatic" : security.UnattendedUpgrades == false ? "Off" : "Not reported";

            // The firewall is on only for "active". Any other reported word is shown capitalized
            // and counts as off.
            parts.Add(new("Firewall", security.Firewall is not null ? security.Firewall == "active" : null, security.Firewall is null ? "Not reported" : AgentBook.Capitalized(security.Firewall!)));
            parts.Add(new("Security updates", stalled ? false : security.UnattendedUpgrades, updates));
        }

        return parts;
    }

    /// <summary>A moment, measured against now, in words.</summary>
    public static string Age(double at, double now)
    {
        // A moment in the future counts as now. Each unit is truncated: 89 seconds stays in
        // seconds, 90 seconds is "1 minute ago", 119 seconds is still "1 minute ago".
        var seconds = Math.Max(0, now - at);

        if (seconds < 90)
        {
            var shown = (long)seconds;
            return shown == 1 ? "1 second ago" : $"{shown} seconds ago";
        }

        // 5400 seconds is 90 minutes, so 90 minutes reads "1 hour ago".
        if (seconds < 5400)
        {
            var shown = (long)(seconds / 60);
            return shown == 1 ? "1 minute ago" : $"{shown} minutes ago";
        }

        // Below 48 hours the age stays in hours, up to "47 hours ago". 48 hours reads "2 days
        // ago".
        if (seconds < 172800)
        {
            var shown = (long)(seconds / 3600);
            return shown == 1 ? "1 hour ago" : $"{shown} hours ago";
        }

        var days = (long)(seconds / 86400);
        return days == 1 ? "1 day ago" : $"{days} days ago";
    }

    /// <summary>The reason an agent cannot move onto a server, or null when it can.</summary>
    public static string? AgentProblem(string name, ServerEntry? server, IReadOnlyCollection<string> existing)
    {
        if (server == null)
        {
            return "Select a server.";
        }

        if (!server.Available)
        {
            // Only the first reason code is shown, and an empty list gets the generic words.
            if (server.Why.Count <= 0)
            {
                return "It cannot take an agent now.";
            }

            return Reason(server.Why[0]);
        }

        return AgentNameProblem(name, existing);
    }

    /// <summary>The reason an agent name cannot be used, or null when it can.</summary>
    public static string? AgentNameProblem(string name, IReadOnlyCollection<string> existing)
    {
        // "owner" is rejected even when it passes the name check.
        if (!ServerNames.IsServer(name) || name == "owner")
        {
            return "Use a name of 2 to 31 characters: a-z, 0-9 and -, starting with a letter.";
        }

        return existing.Contains(name) ? "An agent with this name exists." : null;
    }

    /// <summary>The servers an agent can be moved onto.</summary>
    public static IReadOnlyList<ServerEntry> Offered(IEnumerable<ServerEntry> open, bool onAccount, bool alone) => open
        .Where(s => (!onAccount || s.TakesModelAccounts) && (!alone || s.Agents.Count == 0)).ToList();
}
