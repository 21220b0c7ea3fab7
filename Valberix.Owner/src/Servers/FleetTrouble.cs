/*
 * Works out what is wrong with the fleet: Read gathers troubles from the hub connection, health
 * warnings, offline helpers, silent agentless servers, per-machine state, each server's checklist
 * and its security parts, in that fixed order, and the constructor keeps the first twelve.
 * Checklists is called first to build the per-server checklists keyed by name. Read uses that
 * dictionary both for failing checks and to avoid repeating security parts a failing check already
 * names. ReportLine and SectionShows turn a result into text and page visibility, and Equals and
 * GetHashCode compare the lists by content rather than by reference.
 */
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Servers;

/// <summary>What is wrong with the fleet right now: at most twelve troubles, read from what the
/// hub just said and from the checks each server reported.</summary>
public sealed record FleetTrouble
{
    /// <summary>
    /// The cap applies in the order Read adds findings, so security parts and failing checks, added
    /// last, are the first to be dropped.
    /// </summary>
    public const int MaxFindings = 12;

    /// <summary>
    /// Kept in the order Read added them, at most MaxFindings long.
    /// </summary>
    public IReadOnlyList<Trouble> Findings { get; }
    /// <summary>The servers whose checks could not be read.</summary>
    public IReadOnlyList<string> Unchecked { get; }
    /// <summary>How many checks were read.</summary>
    public int ChecksRead { get; }

    /// <summary>
    /// Findings beyond twelve are dropped here; a null uncheckedServers becomes an empty list, and
    /// Unchecked is not capped.
    /// </summary>
    public FleetTrouble(IEnumerable<Trouble> findings, IEnumerable<string>? uncheckedServers = null,
        int checksRead = 0)
    {
        // Take then ToList enumerates the findings once, so a lazy sequence from a caller is not
        // re-run on each read of Findings.
        Findings = findings.Take(MaxFindings).ToList();
        Unchecked = uncheckedServers?.ToList() ?? [];
        ChecksRead = checksRead;
    }

    /// <summary>
    /// Only findings count: a result where every server was unchecked and nothing failed is still
    /// clear.
    /// </summary>
    public bool IsClear => Findings.Count == 0;

    /// <summary>The Troubles page shows a section when there is something in it to read, and
    /// otherwise only while a slow reading is under way.</summary>
    public static bool SectionShows(FleetTrouble? found, bool reading, bool slow) =>
        found is null ? reading && slow : !found.IsClear;

    /// <summary>What the report names. Findings only: the counts of what was read are not a
    /// problem, and reading them out would bury them when there is one.</summary>
    public string ReportLine
    {
        // Each finding contributes "Id: text" with the text cut to 90 characters, and lines are
        // joined by "; " until the next one would pass 420 characters.
        get
        {
            // With no findings the count of checks read is the only thing said, distinguishing
            // zero checks from some.
            if (Findings.Count == 0)
                return ChecksRead == 0
                    ? "Nothing wrong from the app; no server checks read"
                    : $"Nothing wrong from the app; {ChecksRead} server checks read";
            // Example: six findings whose Says run past 90 characters and whose Id is "hub/stale"
            // each give a line of 101 characters; running lengths go 101, 204, 307, 410, and the
            // fifth fails because 410 plus 101 exceeds 420, so the line ends "; +2 more".
            const int perLine = 90, capAt = 420;
            var titles = new List<string>();
            // far counts the lines taken, so the remainder can be reported as "+N more".
            var far = 0; var length = 0;
            foreach (var trouble in Findings)
            {
                // Says is preferred; Title stands in when Says is null or empty.
                var words = string.IsNullOrEmpty(trouble.Says) ? trouble.Title : trouble.Says;
                var said = words.Length > perLine ? words[..perLine] : words;
                var line = trouble.Id + ": " + said;
                // The loop breaks rather than skipping, so once a line does not fit no later,
                // shorter line is tried and every remaining finding counts toward "more".
                if (length + line.Length > capAt) break;
                if (titles.Count > 0) length += 2;
                length += line.Length;
                titles.Add(line);
                far++;
            }
            // more is zero when every finding fit, and then no suffix is added.
            var more = Findings.Count - far;
            return string.Join("; ", titles) + (more > 0 ? $"; +{more} more" : "");
        }
    }

    /// <summary>One checklist per server the fleet knows, exactly as the server itself reports it:
    /// its own `checks`, never a list built here. Read machines first, then the registry, so a
    /// machine seen twice answers once; a server that will not say is not answered for.</summary>
    public static IReadOnlyDictionary<string, VerifyChecklist> Checklists(
        IReadOnlyList<MachineStatus> machines, IReadOnlyList<ServerEntry> servers,
        Func<string, (VerifyChecklist? List, bool TimedOut)> look)
    {
        // Only names for which a checklist was found end up here; Read treats any name missing
        // from this dictionary as unchecked.
        var found = new Dictionary<string, VerifyChecklist>(StringComparer.Ordinal);
        // Machine names and registry names go into one ordinal set, so a server known both ways is
        // looked up once.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in machines) names.Add(m.Machine);
        foreach (var s in servers) names.Add(s.Name);
        foreach (var name in names)
        {
            // look is called exactly once per distinct name, and its timed-out flag is handed to
            // VerifyChecklist.Found together with the list; a null reading leaves the name out.
            var (list, slow) = look(name);
            var reading = VerifyChecklist.Found(list, slow);
            if (reading is not null) found[name] = reading;
        }
        return found;
    }

    /// <param name="connectStop">The failure and the turn it was.</param>
    public static FleetTrouble Read(string? connectionError, string? storageError,
        bool isFresh, MobileSnapshot? state, FleetHealth? health,
        IReadOnlyList<MachineStatus> machines, IReadOnlyList<ServerEntry> servers,
        IReadOnlyDictionary<string, VerifyChecklist> checklists, double time,
        (ConnectStop Stop, ConnectTurn Turn)? connectStop = null,
        IReadOnlySet<string>? leaving = null, AgentBook? names = null, ScreenContext? context = null)
        => Read(connectionError, storageError, isFresh, state is not null,
            health, machines, servers, checklists, time, connectStop, leaving, names, context);

    /// <summary>
    /// hasState only affects whether a stale-reading finding appears; everything else comes from
    /// the other arguments.
    /// </summary>
    public static FleetTrouble Read(string? connectionError, string? storageError,
        bool isFresh, bool hasState, FleetHealth? health,
        IReadOnlyList<MachineStatus> machines, IReadOnlyList<ServerEntry> servers,
        IReadOnlyDictionary<string, VerifyChecklist> checklists, double time,
        (ConnectStop Stop, ConnectTurn Turn)? connectStop = null,
        IReadOnlySet<string>? leaving = null, AgentBook? names = null, ScreenContext? context = null)
    {
        // Missing names and a missing leaving set default to empty, so callers may omit them.
        var book = names ?? AgentBook.Empty;
        // leaving holds warning kinds to hide; they are filtered out before any warning is used.
        var skip = leaving ?? new HashSet<string>(StringComparer.Ordinal);
        // The filtered list also feeds the told set below, so hiding helper_offline lets those
        // helpers come back through the Helpers loop instead.
        var warnings = (health?.Warnings ?? []).Where(w => !skip.Contains(w.Kind)).ToList();
        var findings = new List<Trouble>();
        // A connection error takes precedence: the stale finding is only added when there is no
        // error, a previous state exists and it is not fresh.
        if (!string.IsNullOrEmpty(connectionError))
            findings.Add(new Trouble("hub/unreachable", "The hub did not answer", connectionError,
                TroubleKind.Hub,
                "Check that the server is on and that this PC is on your private network. " +
                "Settings shows the hub address this app uses."));
        else if (hasState && !isFresh)
            findings.Add(new Trouble("hub/stale", "The last reading is old",
                "This PC has a reading of your fleet, but not a current one.", TroubleKind.Hub,
                "Press Refresh. If it stays old, the hub is reachable but not answering."));
        // Storage trouble is independent of the hub findings and can appear alongside them.
        if (!string.IsNullOrEmpty(storageError))
            findings.Add(new Trouble("app/storage", "This PC could not write", storageError, TroubleKind.Hub));
        // The turn decides the title, and the stop's own words are the detail.
        if (connectStop is { } turning)
            findings.Add(new Trouble("hub/connect",
                turning.Turn == ConnectTurn.On
                    ? "Connected apps did not turn on"
                    : "Connected apps did not turn off",
                turning.Stop.Words, TroubleKind.Hub));
        // seen keeps every hub finding id unique within one reading.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var block in FleetHealth.Blocks(warnings, null, false, book))
        {
            // Example: two blocks of kind "x" for agent "a" become "hub/x/a" and "hub/x/a+", since
            // each clash appends another "+".
            var id = "hub/" + block.First.Kind + (block.Agent is null ? "" : "/" + block.Agent);
            while (!seen.Add(id)) id += "+"; // two keys of one server stay two findings
            findings.Add(new Trouble(id, block.Title, block.Detail, TroubleKind.Hub,
                block.Fixes.Count == 0 ? null : string.Join(" ", block.Fixes)));
        }
        // A helper the offline warning already names is not counted twice.
        var told = warnings
            .Where(w => w.Kind == "helper_offline" && w.Agent is not null)
            .Select(w => w.Agent!)
            .ToHashSet(StringComparer.Ordinal);
        // Offline helpers that no warning named.
        foreach (var helper in (health?.Helpers ?? []).Where(h => h.Offline && !told.Contains(h.Agent)))
        {
            // The server is taken from a machine running the agent first, then from a registry
            // entry that lists it, and may stay null.
            var server = machines.FirstOrDefault(m => m.Agent == helper.Agent)?.Machine
                         ?? servers.FirstOrDefault(s => s.Agents.Contains(helper.Agent))?.Name;
            // LastSeen decides between "Silent since …" and "never answered".
            findings.Add(new Trouble(helper.Agent + "/offline",
                book.Label(helper.Agent) + " is not answering",
                helper.LastSeen is { } last ? "Silent since " + Since(last, time, context) + "." : "It has never answered.",
                TroubleKind.Machine, null, null, helper.Agent, server));
        }
        // Joined servers with no agent of their own that the hub does not reach.
        var agentless = servers.Where(s => s.Joined && s.Agents.Count == 0).ToList();
        // MachineConnection.Of is asked with an empty agent list, and only servers it classes as
        // NotConnected become findings.
        foreach (var name in agentless)
            if (MachineConnection.Of(name, [], time, isFresh) is MachineConnection.NotConnected)
                findings.Add(new Trouble(name.Name + "/silent",
                    name.Name + " is not answering",
                    name.Reading is { } was ? "Silent since " + Since(was.ReportedAt, time, context) + "." : "It has never answered.",
                    TroubleKind.Machine, null, null, name.Name, name.Name, []));
        // A machine's sign-in, update, check and restart state, per agent.
        var machineTrouble = new List<MachineTrouble>();
        // Per-machine troubles are collected first and only turned into findings by Gathered once
        // all machines are seen.
        foreach (var machine in machines)
        {
            // Machines whose reading is not current for this time give no sign-in, update, check
            // or restart trouble.
            if (!machine.IsCurrent(time)) continue;
            var who = book.Label(machine.Agent);
            // A null SignedIn means unknown and does not count; only an explicit false does.
            if (machine.Runtime.SignedIn is false)
                machineTrouble.Add(new MachineTrouble("signed_in", machine.Agent, machine.Machine,
                    who + " is signed out", "agents are signed out",
                    (machine.Runtime.Name is null ? "Its provider is not signed in" : machine.Runtime.Name + " is not signed in")
                    + ", so this agent takes no work.",
                    "Sign it in from this agent's page. It is your own step, with the provider's own page: no agent of yours may take it.",
                    (machine.Runtime.Name is null ? "Its provider is not signed in"
                        : machine.Runtime.Name + " is not signed in") + " on them, so they take no work.",
                    "Sign each one in from its own page. It is your own step, with the provider's own page: no agent of yours may take it.",
                    OwnerOnly: true));
            // A failed update is not reported when the machine refused the release.
            if (machine.Update.State == "failed" && !machine.RefusedRelease)
                machineTrouble.Add(new MachineTrouble("update", machine.Agent, machine.Machine,
                    "The update of " + who + " failed", "servers failed their update",
                    machine.Update.Detail ?? "The last Valberix update on this server did not finish.",
                    "Its server kept running the revision it had. Update fleet in Settings › System status tries again, and so does the next release.",
                    ManyFix: "Their servers kept running the revisions they had. Update fleet in Settings › System status tries again, and so does the next release.",
                    OwnerOnly: true));
            // A null Check fails the pattern, so Check is known non-null when its Detail is read.
            if (machine.Check?.State is "failed" or "offline")
                machineTrouble.Add(new MachineTrouble("check", machine.Agent, machine.Machine,
                    "The check of " + who + " failed", "servers failed their check",
                    machine.Check.Detail ?? "The hub's own check of this server did not come back.", null));
            // Only an explicit true for RebootRequired counts, not null.
            if (machine.ReadSecurity().RebootRequired is true)
                machineTrouble.Add(Restart(machine.Agent, machine.Machine, who + " waits for a restart"));
        }
        foreach (var server in agentless)
        {
            // Mac servers are skipped for the restart trouble.
            if (server.IsMac) continue;
            // The reading must be current and say a reboot is required; agentless servers pass an
            // empty agent list.
            if (server.Reading?.IsCurrent(time) is true && server.Reading.Security?.RebootRequired is true)
                machineTrouble.Add(Restart(server.Name, server.Name, server.Name + " waits for a restart", []));
        }
        // Machine troubles go in after the hub and silent-server findings, grouped by slug.
        findings.AddRange(Gathered(machineTrouble));

        // checks counts every check read, passing ones included.
        var checks = 0;
        // silent becomes the Unchecked list of the result.
        var silent = new List<string>();
        // Each machine and server the fleet knows, with the agents on it, in name order.
        var sheets = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // A machine entry adds its agent under its machine name, so several agents on one machine
        // share a sheet.
        foreach (var machine in machines)
        {
            // The first agent on a name creates its list.
            if (!sheets.TryGetValue(machine.Machine, out var agents))
                sheets[machine.Machine] = agents = [];
            agents.Add(machine.Agent);
        }
        // A registry server only adds its own agent list when no machine entry used that name.
        foreach (var server in servers)
            if (!sheets.ContainsKey(server.Name)) sheets[server.Name] = server.Agents.ToList();
        // Names are walked in ordinal order so failing checks appear in a stable order between
        // readings.
        foreach (var name in sheets.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            // Agents are sorted too, so the first agent picked below is the same each time.
            var agents = sheets[name].OrderBy(a => a, StringComparer.Ordinal).ToList();
            // A server with no checklist, or one with zero checks, is listed as unchecked and adds
            // nothing to the count.
            if (!checklists.TryGetValue(name, out var idea) || idea.Checks.Count == 0)
            {
                silent.Add(name);
                continue;
            }
            checks += idea.Checks.Count;
            // One finding per failing check, with id "server/check".
            foreach (var check in idea.Failing)
            {
                // The proof flag is set for the sign-in and team checks and for any fix that
                // Trouble says sends to Report a Problem.
                var proof = check.Check == "runtime_signed_in" || check.Check == "team"
                            || Trouble.SendsToReportAProblem(check.Fix);
                // The primary agent is the first in sorted order, or the server name when the
                // server has none.
                findings.Add(new Trouble(name + "/" + check.Check, check.Title + " · " + name, check.Says,
                    TroubleKind.Check, check.Fix, check.Command,
                    agents.Count > 0 ? agents[0] : name, name, agents, proof));
            }
        }
        // Security parts that are off, unless a failing check already names them.
        foreach (var server in servers)
            if (server.Reading is { } reading && reading.IsCurrent(time) &&
                reading.Security is { } security)
            {
                // Failing check titles are matched by exact string against security part names to
                // avoid saying the same thing twice.
                var known = checklists.TryGetValue(server.Name, out var listed)
                    ? listed.Failing.Select(c => c.Title).ToHashSet(StringComparer.Ordinal)
                    : [];
                // Only parts explicitly off count; a part whose On is null is not reported.
                var off = server.SecurityParts(security, time)
                    .Where(p => p.On is false && !known.Contains(p.Name)).ToList();
                // A server with nothing off adds no finding.
                if (off.Count == 0) continue;
                // All off parts of one server make a single finding with empty Says.
                findings.Add(new Trouble(
                    server.Name + "/security",
                    ServerRules.OffWords(off) + " · " + server.Name,
                    "", TroubleKind.Machine, null, null,
                    server.Agents.Count > 0 ? server.Agents[0] : server.Name,
                    server.Name, server.Agents));
            }
        // The constructor applies the twelve-finding cap here.
        return new FleetTrouble(findings, silent, checks);
    }

    /// <summary>
    /// Agents stays null for machines reached through an agent and is an empty list for agentless
    /// servers.
    /// </summary>
    private static MachineTrouble Restart(string machine, string server, string one, IReadOnlyList<string>? agents = null) =>
        new("reboot", machine, server, one, "servers wait for a restart",
            "Its system installed updates that need a restart.", "Restart it when no task of yours runs on it.",
            ManySays: "Their systems installed updates that need a restart.",
            ManyFix: "Restart each one when no task of yours runs on it.",
            OwnerOnly: true, Agents: agents);

    /// <summary>Troubles seen on several machines at once, when they all say the same, become one
    /// sentence with the list of machines; otherwise each machine stands on its own line.</summary>
    public static IReadOnlyList<Trouble> Gathered(IReadOnlyList<MachineTrouble> trouble)
    {
        // order keeps slugs in first-seen order so the groups come out in the order the troubles
        // were found.
        var order = new List<string>();
        var by = new Dictionary<string, List<MachineTrouble>>(StringComparer.Ordinal);
        foreach (var t in trouble)
        {
            // The first trouble with a slug creates its group and records the slug.
            if (!by.TryGetValue(t.Slug, out var same)) { by[t.Slug] = same = []; order.Add(t.Slug); }
            same.Add(t);
        }
        var findings = new List<Trouble>();
        foreach (var name in order)
        {
            var same = by[name];
            if (same.Count == 0) continue;
            var first = same[0];
            // Grouping needs identical Says and Fix, so sign-in troubles naming different
            // providers stay on separate lines.
            var agreed = same.All(i => i.Says == first.Says && i.Fix == first.Fix);
            // Example: three machines needing a restart give "3 servers wait for a restart",
            // detail "m1, m2, m3. Their systems installed updates that need a restart."; a single
            // machine, or any disagreement, keeps one finding per machine.
            if (same.Count > 1 && agreed)
                findings.Add(new Trouble("machines/" + name, $"{same.Count} {first.Many}",
                    string.Join(", ", same.Select(i => i.Machine)) + ". " + (first.ManySays ?? first.Says),
                    TroubleKind.Machine, first.ManyFix ?? first.Fix,
                    ownerOnly: first.OwnerOnly));
            else
                findings.AddRange(same.Select(i => new Trouble(i.Machine + "/" + name, i.One,
                    i.Says, TroubleKind.Machine, i.Fix, null, i.Machine, i.Server, i.Agents, i.OwnerOnly)));
        }
        return findings;
    }

    /// <summary>When a reading was made, as the page prints it: the time alone while it is today,
    /// the day as well once it is not.</summary>
    public static string Since(double seen, double now, ScreenContext? context = null)
    {
        // Without a context the local screen context is used for zone and culture.
        var here = context ?? ScreenContext.Local;
        var when = here.LocalTime(seen);
        var clock = when.ToString(here.Culture.DateTimeFormat.ShortTimePattern, here.Culture);
        // A reading from the same local day prints as the short time alone.
        if (when.Date == here.Day(now)) return clock;
        // The culture's month-day pattern has its full month name shortened, so "MMMM d" becomes
        // "MMM d" before the time is appended.
        var day = here.Culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM");
        return when.ToString(day, here.Culture) + ", " + clock;
    }

    /// <summary>How long a machine has been silent, counted in minutes, then hours, then days.</summary>
    public static string Ago(double seconds)
    {
        // NaN, infinities and negative durations all read as "just now".
        if (!double.IsFinite(seconds) || seconds < 0) return "just now";
        // The division truncates: 7199 seconds give 119 minutes, which become "1 hour ago".
        var minutes = (long)(seconds / 60);
        if (minutes < 1) return "less than a minute ago";
        if (minutes < 60) return minutes + " minute" + (minutes == 1 ? "" : "s") + " ago";
        // Hours and days truncate the same way: 90000 seconds give 1500 minutes, 25 hours and "1
        // day ago".
        var hours = minutes / 60;
        if (hours < 24) return hours + " hour" + (hours == 1 ? "" : "s") + " ago";
        var days = hours / 24;
        return days + " day" + (days == 1 ? "" : "s") + " ago";
    }

    /// <summary>
    /// Replaces the record's generated equality, which would compare the lists by reference;
    /// findings are compared in order with Trouble's own equality.
    /// </summary>
    public bool Equals(FleetTrouble? other) =>
        other is not null && ChecksRead == other.ChecksRead
        && Findings.SequenceEqual(other.Findings)
        && Unchecked.SequenceEqual(other.Unchecked, StringComparer.Ordinal);

    /// <summary>
    /// Hashes the same parts Equals compares, with names hashed ordinally to match.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(ChecksRead);
        foreach (var trouble in Findings) hash.Add(trouble);
        foreach (var name in Unchecked) hash.Add(name, StringComparer.Ordinal);
        return hash.ToHashCode();
    }

    /// <summary>One machine's trouble, with the words for it alone and for a group of machines.</summary>
    public sealed record MachineTrouble(string Slug, string Machine, string Server, string One, string Many,
        string Says, string? Fix, string? ManySays = null, string? ManyFix = null, bool OwnerOnly = false,
        IReadOnlyList<string>? Agents = null);
}
