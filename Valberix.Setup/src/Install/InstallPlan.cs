/*
 * Builds the ordered steps that setup runs over a remote shell to install a hub, join a server to
 * the fleet, or check, restart or update a server. Each step pairs a label and description with a
 * StepAction whose shell text is put together here from shared constants and fragments. Hub and
 * Join return plans that carry secrets in Redactions so that Redact can hide them in shown text,
 * while Check, Restart and Update carry none. Command wraps a step's program for sudo when the
 * target must become root, and uses ThroughSudo to re-spell text that the login shell of sudo -i
 * would not pass on as written. The fragments are joined by plain concatenation, so their trailing
 * separators and braces decide how the joined command parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Valberix.Setup.Install;

/// <summary>
/// Installs defaults to false: Hub and Join pass true, while Check, Restart and Update leave it
/// unset.
/// </summary>
public sealed record InstallPlan(
    InstallJob Job,
    InstallTarget Target,
    IReadOnlyList<InstallStep> Steps,
    /// <summary>Everything here is printed as <c>(not shown)</c> in the visible steps.</summary>
    IReadOnlyList<string> Redactions,
    bool Installs = false)
{
    public const string DefaultSource = "https://github.com/valberix/valberix.git";

    /// <summary>
    /// These are environment assignments written before the hub installer in Hub's plan and start
    /// steps. Exactly one of ManagerServer and OneServerWord is used, chosen by oneServer.
    /// </summary>
    internal const string ManagerServer = "FLEET_MANAGER_SERVER=later";
    internal const string OneServerWord = "FLEET_HUB_SERVER=shared";
    /// <summary>
    /// This matches the FLEET_VERIFY=caller assignment that Hub writes out literally, and the
    /// exported form in VerifyLater.
    /// </summary>
    internal const string CallerVerifies = "FLEET_VERIFY=caller";
    /// <summary>
    /// The detached hub installer writes all its output here, and Hub's wait steps read the end of
    /// it with tail.
    /// </summary>
    internal const string HubLog = "/root/fleet-install.log";
    internal const string HubKit = "/root/fleet-kit";
    /// <summary>
    /// KeyedNetwork writes the key here under umask 077 and removes it after tailscale up.
    /// TailscaleStop also removes it before stopping.
    /// </summary>
    internal const string AuthKeyFile = "/root/fleet-authkey";
    /// <summary>
    /// VerifyProgram falls back to this path when the hub service reports no working directory.
    /// </summary>
    internal const string HubCheckout = "/home/fleet/fleet-pilot";
    internal const string JoinCheckout = "/home/fleet/fleet-server";
    /// <summary>
    /// This is command substitution that the server evaluates. Errors are discarded, so a missing
    /// service yields an empty value and the fallback path is used.
    /// </summary>
    internal const string HubCheckoutOfItsService = "$(systemctl --user show -p WorkingDirectory --value fleet-hub 2>/dev/null)";
    internal const string ServiceUser = "fleet";
    /// <summary>
    /// Used as apt's DPkg::Lock::Timeout, so each apt-get call waits up to 1200 seconds for the
    /// dpkg lock instead of failing at once.
    /// </summary>
    internal const int AptLockWait = 1200;
    /// <summary>
    /// Passed to tailscale up as --timeout=300s.
    /// </summary>
    internal const int TailscaleUpWait = 300;
    /// <summary>
    /// The trailing "; " lets this be placed directly in front of another command.
    /// </summary>
    public const string VerifyLater = "export FLEET_VERIFY=caller; ";
    public const string ConfigRef = "config";
    /// <summary>
    /// The update's read command echoes this as its last line, and only after every one of its
    /// checks has passed.
    /// </summary>
    internal const string CanUpdateMark = "FLEET_CAN_UPDATE";
    /// <summary>
    /// The update's restart command echoes this only after the service restarted and reports
    /// active.
    /// </summary>
    internal const string HelperUpMark = "FLEET_HELPER_UP";

    /// <summary>
    /// Only the step count is printed, and Redactions and Installs are left out, so secrets held in
    /// Redactions do not appear in this text.
    /// </summary>
    public override string ToString() => $"InstallPlan {{ Job = {Job}, Target = {Target}, Steps = {Steps.Count} }}";

    /// <summary>The words an installer stops with.</summary>
    public static readonly IReadOnlyList<string> StopMarks =
    [
        "Valberix install stopped:", "Fleet install stopped:",
        "Valberix join stopped:", "Fleet join stopped:",
    ];

    /// <summary>The systems a joining server may run.</summary>
    public static readonly IReadOnlyList<InstallSystem> JoinTakes =
    [
        new("ubuntu", "22.04", "Ubuntu"), new("ubuntu", "24.04", "Ubuntu"),
        new("ubuntu", "26.04", "Ubuntu"), new("debian", "12", "Debian"),
        new("debian", "13", "Debian"),
    ];

    /// <summary>The systems the hub may run.</summary>
    public static readonly IReadOnlyList<InstallSystem> HubTakes = JoinTakes;

    // ============================================================
    // THE PLAN
    // ============================================================

    /// <summary>What a joining server needs, said in one line.</summary>
    public static readonly string JoinSystems = SystemsLine(JoinTakes);

    /// <summary>What the hub needs, said in one line.</summary>
    public static readonly string HubSystems = SystemsLine(HubTakes);

    /// <summary>
    /// These are the only runtime values Hub passes on as --runtime, and only for a one-server hub.
    /// Any other value is dropped.
    /// </summary>
    internal static readonly string[] HubRuntimes = ["claude", "codex"];

    /// <summary>
    /// This single read step is shared by the Hub and Join plans.
    /// </summary>
    internal static readonly StepAction ReadAction = new StepAction.Check(15, 1200);

    /// <summary>
    /// A single non-interactive apt-get update that waits for the dpkg lock. It is repeated by the
    /// retry loops below.
    /// </summary>
    internal static readonly string UpdateOnce =
        $"DEBIAN_FRONTEND=noninteractive apt-get -o DPkg::Lock::Timeout={AptLockWait} -q update";

    /// <summary>
    /// If git is present, nothing runs. Otherwise the update is tried up to nine times, 15 seconds
    /// apart. A success breaks with status 0. If all nine fail, the trailing false makes the loop
    /// fail, so a tenth update runs and its status decides whether git is installed.
    /// </summary>
    internal static readonly string GitInstall =
        "command -v git >/dev/null 2>&1 || { { for try in 1 2 3 4 5 6 7 8 9; do " + UpdateOnce +
        " && break; sleep 15; false; done || " + UpdateOnce + "; } && DEBIAN_FRONTEND=noninteractive apt-get -o " +
        $"DPkg::Lock::Timeout={AptLockWait} -y -q install git; }}";

    /// <summary>
    /// With no file to remove, this only stops the install with its message when tailscale is still
    /// missing.
    /// </summary>
    internal static readonly string TailscaleThere = TailscaleStop(null);

    /// <summary>
    /// Skipped when tailscale exists. curl is installed first, with the same retry pattern, only if
    /// it is missing. The install script is then tried up to three times, 20 seconds apart, each
    /// try preceded by a quiet apt-get install with no packages. The loop does not fail on its own,
    /// so the TailscaleStop that follows is what reports a failed install.
    /// </summary>
    internal static readonly string TailscaleInstall =
        "command -v tailscale >/dev/null 2>&1 || { command -v curl >/dev/null 2>&1 || { export DEBIAN_FRONTEND=noninteractive; " +
        "{ for try in 1 2 3 4 5 6 7 8 9; do " + UpdateOnce + " >/dev/null && break; sleep 15; false; done || " +
        UpdateOnce + " >/dev/null; } && " +
        $"apt-get -o DPkg::Lock::Timeout={AptLockWait} -y -q install curl ca-certificates >/dev/null; }}; " +
        $"for try in 1 2 3; do apt-get -o DPkg::Lock::Timeout={AptLockWait} -q install </dev/null >/dev/null 2>&1; " +
        "curl -fsSL https://tailscale.com/install.sh | sh && command -v tailscale >/dev/null 2>&1 && break; sleep 20; done; }; ";

    /// <summary>Tailscale, with the key on standard input, and the address it gets.</summary>
    internal static readonly StepAction KeyedNetwork = new StepAction.SendAuthKey(
        "umask 077; cat > " + AuthKeyFile + "; " + TailscaleInstall + TailscaleStop(AuthKeyFile) +
        "tailscale status >/dev/null 2>&1 || tailscale up --reset --auth-key=file:" + AuthKeyFile + " " +
        $"--accept-dns=false --timeout={TailscaleUpWait}s; rm -f " +
        AuthKeyFile + "; tailscale status >/dev/null 2>&1 && tailscale ip -4");

    /// <summary>The address of a server that is already on the private network.</summary>
    internal static readonly string OnNetwork =
        "tailscale status >/dev/null 2>&1 && tailscale ip -4 2>/dev/null | grep . || " +
        "{ tailscale status --json 2>/dev/null | grep -q '\"BackendState\": \"NeedsMachineAuth\"' && { tailscale status; exit 1; }; " +
        "echo 'This machine is not on your private network. Give the Tailscale key of your fleet.'; exit 1; }";

    /// <summary>Whether what the server said asks for a Tailscale key.</summary>
    public static bool NeedsNetworkKey(string says)
    {
        // The text is lowercased so the phrases match whatever their case. The first phrase is
        // part of the message OnNetwork prints.
        var lower = says.ToLowerInvariant();
        // Any one of the three phrases is enough to ask for a key.
        return lower.Contains("not on your private network", StringComparison.Ordinal)
            || lower.Contains("no tailscale auth key came in", StringComparison.Ordinal)
            || lower.Contains("did not join with that auth key", StringComparison.Ordinal);
    }

    /// <summary>The first line in which an installer says it stopped.</summary>
    public static string? StopLine(IEnumerable<string> lines)
        => lines.FirstOrDefault(line => StopMarks.Any(mark => line.Contains(mark, StringComparison.Ordinal)));

    /// <summary>
    /// Hub gets HubTakes and every other job gets JoinTakes. HubTakes refers to the same list, so
    /// both branches return the same systems.
    /// </summary>
    public static IReadOnlyList<InstallSystem> Systems(InstallJob job)
        => job == InstallJob.Hub ? HubTakes : JoinTakes;

    /// <summary>"This install needs Ubuntu 22.04, 24.04 or 26.04, or Debian 12 or 13."</summary>
    internal static string SystemsLine(IReadOnlyList<InstallSystem> systems)
    {
        // names keeps each system name once, in the order it first appears. For JoinTakes this
        // gives Ubuntu, then Debian.
        var names = new List<string>();
        foreach (var system in systems)
        {
            if (!names.Contains(system.Name)) names.Add(system.Name);
        }

        // Each name is followed by all its versions, joined by ServerCheck.Spoken with "or".
        var spoken = names.Select(name => name + " " + ServerCheck.Spoken(
            systems.Where(s => s.Name == name).Select(s => s.Version).ToList(), "or"
        )).ToList();
        // Every part but the last is joined with ", ", and the last is added after ", or ". With
        // JoinTakes the two parts become "Ubuntu …, or Debian …". A single part stands alone, and
        // an empty list gives "This install needs .".
        var values = spoken.Count > 1
            ? string.Join(", ", spoken.Take(spoken.Count - 1)) + ", or " + spoken[^1]
            : string.Concat(spoken);
        return "This install needs " + values + ".";
    }

    // ============================================================
    // THE SHAPE WORD
    // ============================================================

    public static string? ShapeWord(ServersStep step) =>
        step == ServersStep.Fresh ? null : "FLEET_SHAPE_STEP=" + Raw(step);

    /// <summary>
    /// One gives "one", Two gives "two", and every other value gives "each". ShapeWord never passes
    /// Fresh here, because it returns null for Fresh.
    /// </summary>
    internal static string Raw(ServersStep step) =>
        step == ServersStep.One ? "one" : step == ServersStep.Two ? "two" : "each";

    // ============================================================
    // THE HUB
    // ============================================================

    internal const string PackagesStop = "echo 'Valberix install stopped: The packages of this system could not be installed: apt-get did not finish. A package mirror can fail for a moment: run the line again.'; exit 1";

    /// <summary>
    /// Like PackagesStop, this message starts with a StopMarks phrase so StopLine can find it, and
    /// it exits with status 1.
    /// </summary>
    internal const string CloneStop = "echo 'Valberix install stopped: Could not clone the Valberix repository from its address: git did not finish. Check the address, then run the line again.'; exit 1";

    /// <summary>
    /// The nine steps run in order: read, network, code, plan, start, wait_claim, claim,
    /// wait_ready, verify. The source is shell-quoted before it reaches git clone.
    /// </summary>
    public static InstallPlan Hub(InstallTarget target, string source, string? authKey,
                                  string? managerName = null, bool oneServer = false,
                                  ServersStep? shape = default, string? runtime = null)
    {
        const string kit = HubKit;
        const string log = HubLog;
        // No shape word is sent for a one-server hub or when shape is null, and ShapeWord adds
        // none for Fresh.
        var shapeWord = oneServer || shape is null ? null : ShapeWord(shape.Value);
        // For example, shape Two without oneServer gives "FLEET_SHAPE_STEP=two
        // FLEET_MANAGER_SERVER=later". oneServer alone gives "FLEET_HUB_SERVER=shared".
        var switches = (shapeWord is null ? "" : shapeWord + " ") + (oneServer ? OneServerWord : ManagerServer);
        var hubAnswer = oneServer && runtime is not null && HubRuntimes.Contains(runtime) ? " --runtime " + runtime : "";
        // The manager name is passed only when ManagerName.AgentName returns it unchanged. Any
        // other name is left out rather than altered.
        var ask = (managerName is null || ManagerName.AgentName(managerName) != managerName ? "" : " --manager-name " + managerName) + hubAnswer;

        // The code step either fast-forwards an existing kit or clones it, then prints the short
        // commit and lists hub.sh, so a kit without hub.sh fails the step. The plan step runs
        // hub.sh with --check. The start step runs the same switches under setsid in the
        // background, with all streams redirected, so the installer keeps running after the
        // command returns. It then writes only to the log that the wait steps tail.
        var steps = new[]
        {
            new InstallStep("read", "Read the server",
                "Which system it is, and whether we are root there.",
                ReadAction),
            new InstallStep("network", "The private network",
                authKey == null ? "This server is already on your private network, so no key is needed."
                                : "Tailscale, with your key on standard input, and the address it gets.",
                authKey == null ? new StepAction.Run(OnNetwork) : KeyedNetwork),
            new InstallStep("code", "The Valberix code",
                "A copy of the code on the server, from your own download page.",
                new StepAction.Run(GitInstall + " || { " + PackagesStop + "; }; if test -d " + kit + "/.git; then git -C " + kit +
                    " pull -q --ff-only; else git clone -q -- " + Quote(source) + " " + kit + " || { " + CloneStop + "; }; fi; git -C " +
                    kit + " rev-parse --short HEAD; ls " + kit + "/hub.sh")),
            new InstallStep("plan", "The plan", "Every step the install would take. It changes nothing.",
                new StepAction.Run($"{switches} FLEET_VERIFY=caller sh {kit}/hub.sh --check{ask}")),
            new InstallStep("start", "Install the hub",
                "The installer runs on the server and writes what it does to a log.",
                new StepAction.Detach($"setsid sh -c '{switches} " +
                    $"FLEET_VERIFY=caller sh {kit}/hub.sh{ask} < /dev/null > {log} 2>&1' > /dev/null 2>&1 < /dev/null &")),
            new InstallStep("wait_claim", "Wait for the link code",
                "The installer makes a one-time code for this PC.",
                new StepAction.WaitForClaim($"tail -n 60 {log}", 10, 1200)),
            new InstallStep("claim", "Claim the hub",
                "This PC sends the code back, and the hub serves your pages to it alone.",
                new StepAction.Claim()),
            new InstallStep("wait_ready", "Finish the install",
                "The security updates and the checks take some minutes.",
                new StepAction.WaitFor($"tail -n 40 {log}", "READY", 20, 1800)),
            new InstallStep("verify", "Check the server", "Every check of the server.",
                new StepAction.Verify(VerifyCommand(MachineCheckout.Hub))),
        };

        // Only the Tailscale key, when given, is redacted in the hub plan.
        return new InstallPlan(InstallJob.Hub, target, steps, authKey is null ? [] : [authKey], true);
    }

    /// <summary>Stops the install when Tailscale is not there, removing the given file first.</summary>
    internal static string TailscaleStop(string? removing)
        => "command -v tailscale >/dev/null 2>&1 || { " +
           (removing is null ? "" : $"rm -f {removing}; ") +
           "echo 'Valberix install stopped: Could not install Tailscale on this server: its installer did not finish. A package mirror can fail for a moment: run the line again.'; exit 1; }; ";

    /// <summary>The server's own private address: the last line that is one.</summary>
    public static string? PrivateAddress(IReadOnlyList<string> lines)
        => lines.LastOrDefault(ClaimCode.IsPrivateAddress);

    // ============================================================
    // THE JOIN
    // ============================================================

    /// <summary>The new server: the line the hub gave, run on it.</summary>
    public static InstallPlan Join(InstallTarget target, string line, string code, string? authKey)
    {
        // Without a key, NetworkSignIn builds the network step from TailscaleInstall and the tags
        // it reads from the hub's line. With a key, the same keyed action as the hub is used.
        StepAction network = authKey is null
            ? NetworkSignIn.Action(TailscaleInstall, NetworkSignIn.Tags(line))
            : KeyedNetwork;
        // A join plan has four steps, and the hub's line runs unchanged in the join step.
        var steps = new[]
        {
            new InstallStep("read", "Read the server",
                "Which system it is, and whether we are root there.",
                ReadAction),
            new InstallStep("network", "The private network",
                authKey is null ? "Tailscale, with a sign-in link for you when this server is not on it yet."
                                : "Tailscale, with your key on standard input, and the address it gets.",
                network),
            new InstallStep("join", "Join the fleet",
                "The line your hub gave for this server, as it wrote it.",
                new StepAction.Join(line)),
            new InstallStep("verify", "Check the server", "Every check of the server.",
                new StepAction.Verify(VerifyCommand(MachineCheckout.LinuxWorker))),
        };

        // The key comes first when present, and the code is always added. Redact later skips any
        // entry shorter than 8 characters.
        var redactions = new List<string>();
        if (authKey is not null) redactions.Add(authKey);
        redactions.Add(code);

        return new InstallPlan(InstallJob.Join, target, steps, redactions, true);
    }

    // ============================================================
    // VERIFY, CHANGING NOTHING, AND RESTART
    // ============================================================

    /// <summary>The restart mark: a file in the server's own /run, which only a
    /// restart clears, so "the mark is gone" says "it has restarted".</summary>
    internal const string RestartMark = "/run/valberix-restart";

    /// <summary>What the machine sends once it is back and its own services are up.</summary>
    internal const string BootedMark = "FLEET_BOOTED";

    /// <summary>Verify a server that is already in the fleet, and plan nothing.</summary>
    public static InstallPlan Check(InstallTarget target, MachineCheckout machine)
        => new(InstallJob.Join, target,
            [new InstallStep("verify", "Check the server", "Every check of that server.",
                new StepAction.Verify(VerifyCommand(machine)))], []);

    /// <summary>Send the server away, and check it when it is back.</summary>
    public static InstallPlan Restart(InstallTarget target, MachineCheckout machine)
    {
        const string mark = RestartMark;
        const string booted = BootedMark;
        // The mark step touches the file and tests for it, so "marked" proves it exists. The
        // restart waits 2 seconds in a detached shell so the command can return first. While the
        // mark still exists the back step prints nothing. Once it is gone, it needs the system
        // state to be running or degraded, and either NTP to be synchronized or uptime to be past
        // 120 seconds. For example, an uptime of "95.31" cuts to 95, which is not above 120, so
        // only a synchronized clock lets it print FLEET_BOOTED.
        var steps = new[]
        {
            new InstallStep("mark", "Mark this boot",
                "A file in the server's own /run, which only a restart clears.",
                new StepAction.Run($"touch {mark} && test -f {mark} && echo marked")),
            new InstallStep("restart", "Restart the server",
                "The server restarts, after this connection closes.",
                new StepAction.Detach("setsid sh -c 'sleep 2; systemctl reboot || reboot' > /dev/null 2>&1 < /dev/null &")),
            new InstallStep("back", "Wait for it to come back",
                "The server answers again, with its /run empty, its units started and its clock caught up.",
                new StepAction.WaitFor(
                    $"test -f {mark} || {{ systemctl is-system-running 2>/dev/null | grep -q -e running -e degraded && " +
                    "{ timedatectl show -p NTPSynchronized --value 2>/dev/null | grep -q yes || " +
                    "test \"$(cut -d. -f1 /proc/uptime)\" -gt 120; } && echo " + booted + "; }",
                    booted, 10, 900)),
            new InstallStep("verify", "Check the server",
                "Every check again, to say where the server stands after its restart.",
                new StepAction.Verify(VerifyCommand(machine))),
        };

        // A restart carries no secrets and leaves Installs false.
        return new InstallPlan(InstallJob.Join, target, steps, []);
    }

    // ============================================================
    // THE UPDATE
    // ============================================================

    /// <summary>The user an agent's own checkout runs as.</summary>
    public static string AgentUser(string agent) => "fleet-" + agent;

    /// <summary>Run a command as an agent's user, with the environment its checkout
    /// would run under.</summary>
    internal static string AsAgent(string agent, string inner)
    {
        var user = AgentUser(agent);
        // XDG_RUNTIME_DIR is computed on the server from the user's uid, so that the systemctl
        // --user calls in the update can reach that user's service manager.
        return $"runuser -u {user} -- env HOME=/home/{user} XDG_RUNTIME_DIR=/run/user/$(id -u {user}) " +
               $"PATH=/home/{user}/.local/bin:/usr/local/bin:/usr/bin:/bin sh -c {Quote(inner)}";
    }

    /// <summary>Move an agent's checkout onto the config ref, restart its service, and check the server.</summary>
    public static InstallPlan Update(InstallTarget target, MachineCheckout machine, string agent, string? label = null)
    {
        // For an agent "ops" this gives the user fleet-ops, the checkout /home/fleet-ops/fleet-ops
        // and the service fleet-ops.service.
        var checkout = "/home/" + AgentUser(agent) + "/fleet-" + agent;
        // This is the remote-tracking ref that the read step's git fetch brings up to date.
        const string config = "refs/remotes/origin/" + ConfigRef;
        var service = "fleet-" + agent + ".service";

        // The checks run in order and the first failure echoes its reason and exits 1. The
        // checkout must exist, the fetch must work, and the config ref must exist. Tracked files
        // must be unchanged, while untracked files are ignored. HEAD must be an ancestor of
        // config, which is what makes the later fast-forward possible.
        var read = $"cd {checkout} 2>/dev/null || {{ echo 'the checkout {checkout} is not there'; exit 1; }}; " +
                   "said=$(git fetch -q origin 2>&1) || { echo \"the fetch of origin failed: $said\"; exit 1; }; " +
                   $"git rev-parse --verify --quiet {config} >/dev/null || {{ echo 'origin has no config ref, so there is nothing to move onto'; exit 1; }}; " +
                   "test -z \"$(git status --porcelain --untracked-files=no)\" || { echo 'the checkout has its own changes, so it stays where it is'; exit 1; }; " +
                   $"git merge-base --is-ancestor HEAD {config} || {{ echo 'the checkout holds commits that config does not, so it cannot be moved on. Push them, or look at the checkout.'; exit 1; }}; " +
                   "echo " + CanUpdateMark;
        // Only a fast-forward is allowed. On success the new short commit is printed.
        var move = $"cd {checkout} || exit 1; said=$(git merge -q --ff-only {config} 2>&1) || " +
                   $"{{ echo \"the checkout did not move onto {ConfigRef}: $said\"; exit 1; }}; git rev-parse --short HEAD";
        // A restart that reports success is not enough: the service must also be active before the
        // mark is printed.
        var restart = $"systemctl --user restart {service} || {{ echo '{service} did not restart'; exit 1; }}; " +
                      $"systemctl --user is-active -q {service} || " +
                      $"{{ echo '{service} is not running after its restart'; exit 1; }}; echo {HelperUpMark}";
        // An explicit label wins; otherwise the agent name is capitalized by AgentBook.
        var name = label ?? Valberix.Core.AgentBook.Capitalized(agent);

        // The first three steps each run as the agent's own user, through AsAgent.
        var steps = new[]
        {
            new InstallStep("checkout", "Read the checkout",
                "What Valberix on " + name + "'s server has, and whether it can move on without losing anything.",
                new StepAction.Run(AsAgent(agent, read))),
            new InstallStep("move", "Move the checkout on",
                "It fast-forwards onto config, as Valberix's own update does.",
                new StepAction.Run(AsAgent(agent, move))),
            new InstallStep("service", "Restart Valberix",
                name + "'s own service, which is what loads the new checkout.",
                new StepAction.Run(AsAgent(agent, restart))),
            new InstallStep("verify", "Check the server",
                "Every check again, to say where the server stands after the update.",
                new StepAction.Verify(VerifyCommand(machine))),
        };

        return new InstallPlan(InstallJob.Join, target, steps, []);
    }

    // ============================================================
    // THE COMMANDS
    // ============================================================

    /// <summary>The command that runs every check of a server, as its service user.</summary>
    public static string VerifyCommand(MachineCheckout machine)
    {
        // A Mac worker gets no runuser. The Homebrew directories go first in PATH, and verify runs
        // from fleet-server under the connecting user's home.
        if (machine == MachineCheckout.MacWorker)
        {
            return "PATH=/opt/homebrew/bin:/usr/local/bin:$PATH; cd \"$HOME/fleet-server\" && python3 fleet.py verify --json";
        }

        var program = VerifyProgram(machine);
        // Every other machine runs verify as the fleet user, with the same environment AsAgent
        // builds for an agent's user.
        return $"runuser -u {ServiceUser} -- env HOME=/home/{ServiceUser} XDG_RUNTIME_DIR=/run/user/$(id -u {ServiceUser}) " +
               $"PATH=/home/{ServiceUser}/.local/bin:/usr/local/bin:/usr/bin:/bin sh -c {Quote(program)}";
    }

    /// <summary>
    /// For the hub, the checkout is taken from the hub service's working directory and falls back
    /// to HubCheckout when that is empty. Every other machine uses JoinCheckout.
    /// </summary>
    internal static string VerifyProgram(MachineCheckout machine)
        => machine == MachineCheckout.Hub
            ? "kit=" + HubCheckoutOfItsService + "; cd \"${kit:-" + HubCheckout + "}\" && python3 fleet.py verify --json"
            : "cd " + JoinCheckout + " && python3 fleet.py verify --json";

    /// <summary>The program as it is sent, through sudo when it must run as root.</summary>
    public static string Command(string program, InstallTarget reaching, Runs runs) => runs switch
    {
        Runs.Root when reaching.BecomeRoot => "sudo -n -i -- /bin/sh -c " + Quote(ThroughSudo(program)),
        Runs.RootWithPassword when reaching.BecomeRoot => "sudo -S -k -p '' -i -- /bin/sh -c " + Quote(ThroughSudo(program)),
        _ => program,
    };

    /// <summary>The program as it survives the login shell of <c>sudo -i</c>: as it is,
    /// or spelled in octal escapes for printf.</summary>
    internal static string ThroughSudo(string program)
    {
        // Text that passes ArrivesThroughSudo is sent unchanged.
        if (ArrivesThroughSudo(program)) return program;

        var escaped = new StringBuilder();
        var bytes = Encoding.UTF8.GetBytes(program);
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            // Printable ASCII is kept as is, except for ' \ % ` " $ and a leading '-'. A quote
            // would end printf's single-quoted argument, \ and % have meaning to printf, and ` " $
            // have meaning inside the double-quoted eval.
            if (b >= 32 && b <= 126 && !"'\\%`\"$".Contains((char)b) && (i != 0 || b != '-'))
            {
                escaped.Append((char)b);
                continue;
            }

            // Each other byte becomes a backslash and three octal digits. For example, '$' (36)
            // becomes \044, and the UTF-8 byte 195 becomes \303.
            escaped.Append('\\')
                .Append((char)('0' + (b >> 6)))
                .Append((char)('0' + ((b >> 3) & 7)))
                .Append((char)('0' + (b & 7)));
        }

        // On the server, printf turns the escapes back into the original bytes and eval runs the
        // result.
        return "eval \"`printf '" + escaped + "'`\"";
    }

    /// <summary>
    /// Returns false for any byte outside 32 to 126, which covers tabs, newlines and all non-ASCII
    /// UTF-8. It also returns false for a '$' followed by a byte that BareThroughSudo accepts.
    /// "echo $HOME" fails, while "echo $(id)" passes because '(' is not accepted.
    /// </summary>
    internal static bool ArrivesThroughSudo(string program)
    {
        var bytes = Encoding.UTF8.GetBytes(program);
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            if (b < 32 || b > 126) return false;
            if (b == '$' && i + 1 < bytes.Length && BareThroughSudo(bytes[i + 1])) return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts ASCII letters, digits, '_', '-' and '$'.
    /// </summary>
    private static bool BareThroughSudo(byte b)
        => (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9')
           || b == '_' || b == '-' || b == '$';

    /// <summary>The text with every secret of this plan shown as <c>(not shown)</c>.</summary>
    public string Redact(string text)
    {
        var shown = text;
        foreach (var secret in Redactions)
        {
            // Secrets shorter than 8 characters are left in place. Matching is ordinal and follows
            // the order of Redactions.
            if (secret.Length >= 8) shown = shown.Replace(secret, "(not shown)", StringComparison.Ordinal);
        }

        return shown;
    }

    /// <summary>One shell word in single quotes.</summary>
    internal static string Quote(string value)
        => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
}
