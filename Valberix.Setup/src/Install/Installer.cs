/*
 * Runs an install plan on a remote server one step at a time, reporting progress before and after
 * each step and returning the checklist that the first Verify step prints. RunAsync hands each
 * step to PerformAsync, which picks a check, wait, sign-in, claim or verify routine by the step's
 * action. All remote work goes through SshAsync and CallAsync, which build the command for the
 * current address, put the sudo password ahead of stdin when it is needed, and collect trimmed,
 * redacted lines. State carries between steps: Reached moves to a private address after the
 * network step, lastOutput holds the latest call's lines for failure reports and the claim, and
 * the claim wait leaves foundClaim or ownedHub for the claim step. An instance runs only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valberix.Core;
using Valberix.Remote;

namespace Valberix.Setup.Install;

/// <summary>
/// Makes a server into a hub by sending the fixed scripts to it.
/// </summary>
public sealed class Installer
{
    /// <summary>
    /// Shown when the hub at the reached private address refused this PC at least twice in a row
    /// after the install script printed NoCodeMade.
    /// </summary>
    public const string NotThisPcs = "Your hub answered, and it does not serve its pages to this PC.";
    public const string NoUser = "It did not answer which user this is.";
    /// <summary>
    /// Failure detail for a join that failed and printed no lines.
    /// </summary>
    public const string JoinNoChecks = "The join did not reach the checks of this server.";
    // The phrase the install's script prints when it found a hub but made no
    // code of its own.
    internal const string NoCodeMade = "no code was made";
    /// <summary>
    /// The number of verify calls VerifyAsync makes: with 3, a connection-level failure pauses and
    /// retries twice, and the third failure is thrown.
    /// </summary>
    internal const int VerifyTries = 3;
    /// <summary>
    /// Cap on characters kept per call: each kept line adds its length plus one for its newline,
    /// and lines are dropped only once the count has passed the cap, so the last kept line can go
    /// over it.
    /// </summary>
    internal const int OutputLimit = 1048576;
    /// <summary>
    /// Failed reads in a row after which WaitAsync marks its step unreachable; the report is sent
    /// once, when the count equals this, not on every later failure.
    /// </summary>
    internal const int UnreachedReads = 3;
    /// <summary>
    /// Time limits in seconds, one for each kind of remote call; CallAsync turns the one it is
    /// given into the call's Limit.
    /// </summary>
    private const double CheckLimit = 120d;
    private const double RunLimit = 1800d;
    private const double JoinLimit = 3600d;
    private const double DetachLimit = 120d;
    private const double ReadLimit = 120d;
    private const double SignInStartLimit = 900d;
    private const double SignInCheckLimit = 60d;
    private const double VerifyLimit = 1800d;
    private const double AuthKeyLimit = 3000d;

    // Asks the server who runs it, what it is, and whether it is ready for an install.
    private const string ServerCheckScript = """
    {
    PATH="$PATH:/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin"; export PATH
    r="${VALBERIX_CHECK_ROOT:-}"
    limited() { if command -v timeout >/dev/null 2>&1; then timeout 10 "$@"; else "$@"; fi; }
    uid=$(id -u)
    echo "user=$(id -un)"
    echo "uid=$uid"
    if [ "$uid" = 0 ]; then sudo=root
    elif ! command -v sudo >/dev/null 2>&1; then sudo=none
    elif sudo -n true >/dev/null 2>&1; then sudo=nopasswd
    elif id -nG | tr ' ' '\n' | grep -qx -e sudo -e admin -e wheel; then sudo=password
    else sudo=none; fi
    echo "sudo=$sudo"
    for f in "$r/etc/os-release" "$r/usr/lib/os-release"; do
        if [ -r "$f" ]; then (. "$f"; echo "os_id=${ID:-}"; echo "os_version=${VERSION_ID:-}"; echo "os_name=${NAME:-}"); break; fi
    done
    echo "arch=$(uname -m)"
    echo "memory_mb=$(awk '/^MemTotal:/ {print int($2 / 1024)}' "$r/proc/meminfo" 2>/dev/null)"
    echo "disk_free_mb=$(df -Pk / 2>/dev/null | awk 'NR == 2 {print int($4 / 1024)}')"
    if [ -d "$r/run/systemd/system" ]; then echo systemd=yes; else echo systemd=no; fi
    if awk 'NR > 1 && $2 == "00000000" {f = 1} END {exit !f}' "$r/proc/net/route" 2>/dev/null; then echo ipv4_route=yes
    else echo ipv4_route=no; fi
    if command -v curl >/dev/null 2>&1; then fetch=curl; elif command -v wget >/dev/null 2>&1; then fetch=wget; else fetch=none; fi
    reach() {
        case $fetch in
            curl) if curl -4 -s -I -o /dev/null -m 5 "https://$1/"; then said=yes; else said=no; fi ;;
            wget) wget -4 -q --spider -T 5 -t 1 "https://$1/"; case $? in 0|8) said=yes ;; *) said=no ;; esac ;;
            *) said=none ;;
        esac
        echo "reach=$1 $said"
    }
    for h in github.com tailscale.com claude.ai chatgpt.com; do reach "$h" & done
    wait
    if command -v cloud-init >/dev/null 2>&1; then
        case $(limited cloud-init status 2>/dev/null | sed -n 's/^status: *//p' | head -n 1) in
            running|"degraded running") echo cloud_init=running ;;
            done|error|"degraded done") echo cloud_init=done ;;
            *) echo cloud_init=none ;;
        esac
    else echo cloud_init=none; fi
    lock=no
    for f in /var/lib/dpkg/lock-frontend /var/lib/dpkg/lock /var/lib/apt/lists/lock; do
        i=$(stat -c %i "$r$f" 2>/dev/null) || continue
        awk -v i="$i" '{for (k = 1; k <= NF; k++) if ($k ~ /^[0-9a-f]+:[0-9a-f]+:[0-9]+$/) {split($k, a, ":"); if (a[3] == i) f = 1}}
            END {exit !f}' "$r/proc/locks" 2>/dev/null && lock=yes
    done
    echo "dpkg_lock=$lock"
    if command -v ss >/dev/null 2>&1; then
        case $sudo in
            root) ss -H -tulpn ;;
            nopasswd) sudo -n ss -H -tulpn ;;
            *) ss -H -tuln ;;
        esac 2>/dev/null | awk '
        { at = $5; port = at; sub(/.*:/, "", port)
          host = substr(at, 1, length(at) - length(port) - 1)
          gsub(/\[/, "", host); gsub(/\]/, "", host); sub(/%.*/, "", host); split(host, o, ".")
          if (host ~ /^127\./ || host == "::1" || host ~ /^::ffff:127\./ || host ~ /^169\.254\./ || host ~ /^fe[89ab]/ ||
              (o[1] == 100 && o[2] >= 64 && o[2] <= 127) || host ~ /^fd7a:115c:a1e0:/) next
          name = "-"; if (match($0, /\(\("[^"]*"/)) name = substr($0, RSTART + 3, RLENGTH - 4)
          print "listen=" $1 "/" port "/" name }' | sort -u
    fi
    if [ -x "$r/usr/sbin/ufw" ] || command -v ufw >/dev/null 2>&1; then
        if grep -qs '^ENABLED=yes' "$r/etc/ufw/ufw.conf"; then echo ufw=active; else echo ufw=inactive; fi
    else echo ufw=absent; fi
    if command -v tailscale >/dev/null 2>&1; then
        status=$(limited tailscale status --json 2>/dev/null)
        case $status in
            *'"BackendState": "Running"'*) echo tailscale=running
                printf '%s\n' "$status" | awk '/"CurrentTailnet"/ {t = 1}
                    t && /"Name":/ {sub(/^[^:]*: *"/, ""); sub(/".*$/, ""); print "tailnet=" $0; exit}' ;;
            *) echo tailscale=loggedout ;;
        esac
    else echo tailscale=none; fi
    echo end=yes
    } </dev/null
    """;

    /// <summary>
    /// The server the calls go to; it starts as the plan's target and moves when the network step
    /// prints a private address.
    /// </summary>
    public InstallTarget Reached { get; private set; }

    // Where the PC actually reached the server.
    internal static InstallTarget Moved(InstallTarget target, string address)
    {
        var followed = target.PortGivenFor == target.Host ? address : target.PortGivenFor;
        return target with { Host = address, PortGivenFor = followed };
    }

    // The hub the claim answered from, once a step answered with one.
    public Uri? ClaimedHub { get; private set; }

    private readonly InstallPlan plan;
    private readonly string authKey;
    // Cleared once the run has ended, or earlier when nothing uses it.
    private readonly char[]? sudoPassword;
    /// <summary>
    /// Claim codes seen while waiting, in grouped and raw form; Hide replaces each with "(not
    /// shown)" in every later line.
    /// </summary>
    private readonly List<string> hidden = new();
    /// <summary>
    /// Sends a claim code to a hub; a non-null answer is the refusal text shown to the user.
    /// </summary>
    private readonly Func<string, Uri, CancellationToken, Task<string?>>? claim;
    /// <summary>
    /// Asks a hub whether it serves this PC; when not supplied, it always answers Silent, so no
    /// owned hub is ever found.
    /// </summary>
    private readonly Func<Uri, CancellationToken, Task<HubRead>> readHub;
    private readonly InstallerClock clock;
    private readonly TimeSpan verifyPause;
    /// <summary>
    /// Lines of the most recent remote call; RunAsync shows the last 12 when a step fails, and
    /// ClaimAsync searches them for a code.
    /// </summary>
    private IReadOnlyList<string> lastOutput = Array.Empty<string>();
    private enum Life { New, Running, Ended }
    /// <summary>
    /// Holds a Life value as an int so Interlocked can change it.
    /// </summary>
    private int life;
    // Set once the server has said a sudo run needs its password.
    private bool feedsSudo;
    private readonly bool firstRun;
    private readonly ServerCheck.PolicyPlace? policy;
    // The hub that already serves this PC, found while waiting for the claim.
    private Uri? ownedHub;
    /// <summary>
    /// Refusals from the hub in a row; reset when a claim wait starts and whenever the hub gives
    /// neither answer.
    /// </summary>
    private int hubRefusals;
    private bool installerMadeNoCode;
    /// <summary>
    /// The claim code and hub found while waiting; ClaimAsync prefers it to searching lastOutput.
    /// </summary>
    private (string Code, Uri Hub)? foundClaim;
    /// <summary>
    /// Failure of the latest SshAsync call, null when it got through; WaitAsync counts unreached
    /// reads from it.
    /// </summary>
    private RemoteFailure? lastFailure;

    /// <summary>
    /// A missing key becomes empty, a missing clock is the system clock, and the verify pause is 10
    /// seconds unless given.
    /// </summary>
    public Installer(InstallPlan plan, string? authKey = null, char[]? sudoPassword = null,
        Func<string, Uri, CancellationToken, Task<string?>>? claim = null,
        Func<Uri, CancellationToken, Task<HubRead>>? readHub = null,
        InstallerClock? clock = null, TimeSpan? verifyPause = null,
        bool firstRun = true, ServerCheck.PolicyPlace? policy = null)
    {
        this.firstRun = firstRun;
        this.policy = policy;
        this.plan = plan;
        this.authKey = authKey ?? "";
        this.sudoPassword = sudoPassword;
        this.claim = claim;
        this.readHub = readHub ?? ((_, _) => Task.FromResult(HubRead.Silent));
        this.clock = clock ?? InstallerClock.System;
        this.verifyPause = verifyPause ?? TimeSpan.FromSeconds(10);
        Reached = plan.Target;
    }

    /// <summary>
    /// Builds an installer whose claim and hub reads go through Claim with the given client and
    /// secret box.
    /// </summary>
    public static Installer For(InstallPlan plan, HubClient http, ISecretBox box, string? authKey = null,
        char[]? sudoPassword = null, bool firstRun = true, ServerCheck.PolicyPlace? policy = null)
        => new(plan, authKey, sudoPassword,
               (code, uri, cancel) => Claim.SendAsync(http, box, uri, code, cancel),
               (hub, cancel) => Claim.ReadHubAsync(http, box, hub, cancel), firstRun: firstRun,
               policy: policy);

    /// <summary>
    /// Reports each step as Running, performs it, then reports Done with its last lines or Failed
    /// with the error, and returns as soon as a Verify step yields a checklist; steps after it are
    /// not run.
    /// </summary>
    public async Task<VerifyChecklist> RunAsync(IRemote remote, Action<InstallProgress> report, CancellationToken cancel)
    {
        // Only a call that finds New moves it to Running; a second or concurrent call sees Running
        // or Ended and throws, and nothing sets New again.
        if (Interlocked.CompareExchange(ref life, (int)Life.Running, (int)Life.New) != (int)Life.New)
            throw new InvalidOperationException(
                "An installer runs once: make a new one for the next install.");
        try
        {
            foreach (var step in plan.Steps)
            {
                report(new InstallProgress(step.Id, step.Title, step.Says, ProgressState.Running));
                try
                {
                    var lines = await PerformAsync(remote, step, report, cancel);
                    // Only the network step can move Reached, so every later call goes to the
                    // private address it printed, if any.
                    if (step.Id == "network")
                    {
                        var address = InstallPlan.PrivateAddress(lines);
                        if (address is not null)
                            Reached = Moved(Reached, address);
                    }
                    if (step.Action is StepAction.Verify)
                    {
                        var checkedText = String.Join("\n", lines);
                        var checklist = VerifyChecklist.Read(checkedText,
                            clock.Now.ToUnixTimeMilliseconds() / 1000.0);
                        if (checklist is null)
                        {
                            // When an installing plan printed output that does not hold a list,
                            // its last line becomes the step's failure; otherwise the generic
                            // no-checklist error is thrown.
                            if (plan.Installs && lines.Count > 0 && !VerifyChecklist.HoldsList(checkedText))
                                throw InstallError.Step(step.Title, lines[lines.Count - 1]);
                            throw InstallError.NoChecklist();
                        }
                        report(new InstallProgress(step.Id, step.Title, step.Says,
                            ProgressState.Done, [checklist.Line]));
                        return checklist;
                    }
                    // Only the last 12 lines are reported for a finished step.
                    report(new InstallProgress(step.Id, step.Title, step.Says, ProgressState.Done,
                        lines.TakeLast(12).ToList()));
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // An InstallError reports its own Description; other errors report their
                    // Message, and the original error is rethrown afterwards.
                    var detail = error is InstallError installError ? installError.Description : error.Message;
                    report(new InstallProgress(step.Id, step.Title, step.Says, ProgressState.Failed,
                        lastOutput.TakeLast(12).ToList(), detail));
                    throw;
                }
            }
            // Reached only when the plan has no Verify step or none returned.
            throw InstallError.NoChecklist();
        }
        finally
        {
            // The password is cleared however the run ends, whether it returned, failed or was
            // cancelled.
            if (sudoPassword is not null) Array.Clear(sudoPassword);
            Volatile.Write(ref life, (int)Life.Ended);
        }
    }

    private async Task<IReadOnlyList<string>> PerformAsync(IRemote remote, InstallStep step,
        Action<InstallProgress> report, CancellationToken cancel)
    {
        // Each action picks its own routine and time limit; an unknown action is an error.
        switch (step.Action)
        {
            case StepAction.Check check:
                return await CheckAsync(remote, step, check, report, cancel);
            case StepAction.Run run:
                return await SshAsync(remote, run.Program, step.Title, null, RunLimit, cancel);
            case StepAction.Join join:
            {
                // The join runs as root with FLEET_VERIFY exported to the caller's value before
                // the plan's line.
                var (answer, lines) = await CallAsync(remote, "export FLEET_VERIFY=caller; " + join.Line,
                    null, JoinLimit, Runs.Root, cancel);
                lastOutput = lines;
                // A join counts as done when it exits 0 or any line contains READY, even with a
                // nonzero exit.
                if (answer.ExitStatus == 0 || lines.Any(l => l.Contains("READY", StringComparison.Ordinal)))
                    return lines;
                // Throws only for a connection-level failure or an empty, statusless answer;
                // otherwise the last line, or JoinNoChecks, becomes the error.
                ThrowFailure(step.Title, answer, lines);
                throw InstallError.Step(step.Title, lines.LastOrDefault() ?? JoinNoChecks);
            }
            case StepAction.SendAuthKey send:
            {
                // A plan with a SendAuthKey step needs a key given at construction.
                if (authKey.Length == 0)
                    throw new InvalidOperationException("this installer was given no key, and its plan sends one");
                // The key is sent as stdin bytes and zeroed afterwards, even when the call throws.
                var key = Encoding.UTF8.GetBytes(authKey);
                try
                {
                    return await SshAsync(remote, send.Program, step.Title, key, AuthKeyLimit, cancel);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(key);
                }
            }
            case StepAction.Detach detach:
                return await SshAsync(remote, detach.Program, step.Title, null, DetachLimit, cancel);
            case StepAction.WaitFor wait:
                // Polls the program until its output holds the step's mark.
                return await WaitAsync(remote, wait.Program, wait.Mark, wait.Every, wait.Within, step, false,
                    report, cancel);
            case StepAction.WaitForClaim waitForClaim:
                // The claim wait looks for FLEET_CLAIM= in the output and also checks whether the
                // hub already serves this PC.
                return await WaitAsync(remote, waitForClaim.Program, "FLEET_CLAIM=", waitForClaim.Every,
                    waitForClaim.Within, step, true, report, cancel);
            case StepAction.SignIn signIn:
                return await SignInAsync(remote, signIn, step, report, cancel);
            case StepAction.Claim:
                return await ClaimAsync(cancel);
            case StepAction.Verify verify:
                return await VerifyAsync(remote, verify.Program, step, cancel);
            default:
                throw new InvalidOperationException("a step of no known kind");
        }
    }

    /// <summary>
    /// A hub found to serve this PC during the wait is taken as claimed without sending a code;
    /// otherwise the code comes from the wait or, failing that, from the latest lines.
    /// </summary>
    private async Task<IReadOnlyList<string>> ClaimAsync(CancellationToken cancel)
    {
        if (ownedHub is { } owned)
        {
            ClaimedHub = owned;
            return ["This PC claimed the hub at " + owned.Host + "."];
        }
        var (code, hub) = foundClaim
            ?? ClaimCode.Found(string.Join("\n", lastOutput))
            ?? throw InstallError.NoClaimCode();
        // The printed hub address must pass Claim.IsTarget before any code is sent to it.
        if (!Claim.IsTarget(hub))
            throw InstallError.Step("Claim the hub", "The installer printed an address that is not on your own network.");
        if (claim is null)
            throw new InvalidOperationException("this installer was given no claim, and its plan has one");
        var refused = await claim(code, hub, cancel);
        if (refused is not null)
            throw InstallError.Step("Claim the hub", refused);
        ClaimedHub = new Uri(hub.GetLeftPart(UriPartial.Authority) + "/");
        return ["This PC claimed the hub at " + hub.Host + "."];
    }

    /// <summary>
    /// Runs the verify program as root and returns its lines, retrying only on connection-level
    /// failures.
    /// </summary>
    private async Task<IReadOnlyList<string>> VerifyAsync(IRemote remote, string program, InstallStep step,
        CancellationToken cancel)
    {
        var left = VerifyTries;
        while (true)
        {
            var (answer, lines) = await CallAsync(remote, program, null, VerifyLimit, Runs.Root, cancel);
            lastOutput = lines;
            // Returns when the plan does not install, the call did not fail, or a checklist still
            // parses from what arrived.
            if (!plan.Installs || answer.Failure is null
                || VerifyChecklist.Read(string.Join("\n", lines), null) is not null)
                return lines;
            left--;
            // Refused, NoAnswer, NotFound and TimedOut are retried while tries remain; any other
            // failure, or the last try, is thrown.
            if (left > 0 && answer.Failure is RemoteFailure.Refused or RemoteFailure.NoAnswer
                    or RemoteFailure.NotFound or RemoteFailure.TimedOut)
                await clock.DelayAsync(verifyPause, cancel);
            else
                ThrowFailure(step.Title, answer, lines);
        }
    }

    /// <summary>
    /// Sends the check script to the server until the verdict is not Wait or the step's time runs
    /// out.
    /// </summary>
    private async Task<IReadOnlyList<string>> CheckAsync(IRemote remote, InstallStep step, StepAction.Check check,
        Action<InstallProgress> report, CancellationToken cancel)
    {
        var deadline = clock.Now.AddSeconds(check.Within);
        var script = Encoding.UTF8.GetBytes(ServerCheckScript);
        while (true)
        {
            // The script runs as the login user, not root, fed to /bin/sh on stdin, since it must
            // learn who that user is and how sudo behaves.
            var lines = await SshAsync(remote, "/bin/sh -s", step.Title, script, CheckLimit, cancel,
                runs: Runs.Login);
            var reading = ServerCheck.Read(string.Join("\n", lines))
                ?? throw InstallError.Step(step.Title, NoUser);
            // A non-root user is accepted only when the target becomes root.
            if (reading.Uid != 0 && !plan.Target.BecomeRoot)
                throw InstallError.NotRoot(plan.Target.User);
            var hasPassword = sudoPassword is { Length: > 0 };
            switch (ServerCheck.VerdictOf(reading, plan.Job, Reached.Port, hasPassword, null))
            {
                case ServerCheck.Verdict.Ready ready:
                    // Later root calls feed the password only if one was given, this user's sudo
                    // asks for one, and the target becomes root.
                    feedsSudo = hasPassword && reading.Sudo == ServerCheck.Sudo.Password && plan.Target.BecomeRoot;
                    // A password that will not be fed is cleared here, before the rest of the run.
                    if (!feedsSudo && sudoPassword is not null) Array.Clear(sudoPassword);
                    return [ready.Summary, ready.Changes];
                case ServerCheck.Verdict.Stop stop:
                    throw InstallError.CheckStopped(stop.Says);
                case ServerCheck.Verdict.NeedsPassword needs:
                    throw InstallError.NeedsPassword(needs.Need);
                case ServerCheck.Verdict.Wait wait:
                    // The deadline is checked only on a Wait verdict, so every other verdict is
                    // acted on at once.
                    if (clock.Now >= deadline)
                        throw InstallError.TimedOut(step.Title);
                    report(new InstallProgress(step.Id, step.Title, step.Says, ProgressState.Running, [wait.Says]));
                    await clock.DelayAsync(TimeSpan.FromSeconds(check.Every), cancel);
                    break;
            }
        }
    }

    /// <summary>
    /// Polls the program until its output holds the mark, a stop line appears, or, for the claim,
    /// the hub already serves this PC; running out of time throws TimedOut.
    /// </summary>
    private async Task<IReadOnlyList<string>> WaitAsync(IRemote remote, string program, string mark,
        double every, double within, InstallStep step, bool forClaim, Action<InstallProgress> report,
        CancellationToken cancel)
    {
        var deadline = clock.Now.AddSeconds(within);
        string? said = null;
        var failed = 0;
        var saidUnreachable = false;
        // Refusals and the no-code flag start fresh for each claim wait.
        if (forClaim)
        {
            hubRefusals = 0;
            installerMadeNoCode = false;
        }
        while (clock.Now < deadline)
        {
            var output = await SshAsync(remote, program, step.Title, null, ReadLimit, cancel,
                allowFailure: true, hide: false);
            var reached = lastFailure is null;
            // A read that got through resets the count, so with UnreachedReads 3, only three
            // failures in a row mark the step unreachable.
            failed = reached ? 0 : failed + 1;
            if (failed == UnreachedReads)
            {
                saidUnreachable = true;
                IReadOnlyList<string> shown = said is null ? Array.Empty<string>() : [said];
                report(new InstallProgress(step.Id, step.Title, step.Says, ProgressState.Running, shown, null, true));
            }
            // The code is found in raw output and added to hidden before the lines are redacted,
            // so neither the code nor its grouped form appears in these lines or any later ones.
            if (forClaim && ClaimCode.Found(string.Join("\n", output)) is { } found)
            {
                foundClaim = found;
                hidden.Add(ClaimCode.Grouped(found.Item1));
                hidden.Add(found.Item1);
            }
            var lines = output.Select(Hide).ToList();
            lastOutput = lines;
            // Any stop line ends the step with that line as its failure.
            var stop = InstallPlan.StopLine(lines);
            if (stop is not null)
                throw InstallError.Step(step.Title, stop);
            // The mark is searched in the unredacted output, so redaction cannot hide it.
            if (string.Join("\n", output).Contains(mark, StringComparison.Ordinal))
                return lines;
            if (forClaim && await OwnsTheHubAsync(step, lines, cancel))
                return lines;
            // A new installer step line is reported, and so is the same line when the server
            // answers again after being marked unreachable.
            var latest = lines.LastOrDefault(l => InstallPhases.InstallerStep(l) is not null);
            if (latest is not null && (latest != said || reached && saidUnreachable))
            {
                said = latest;
                saidUnreachable = false;
                report(new InstallProgress(step.Id, step.Title, step.Says, ProgressState.Running, [latest]));
            }
            else if (reached && saidUnreachable)
            {
                // Reachability came back with no new step line, so the last line is reported again
                // with the unreachable flag cleared.
                saidUnreachable = false;
                IReadOnlyList<string> shown = said is null ? Array.Empty<string>() : [said];
                report(new InstallProgress(step.Id, step.Title, step.Says, ProgressState.Running, shown, null, false));
            }
            // Waits the step's interval between reads.
            await clock.DelayAsync(TimeSpan.FromSeconds(every), cancel);
        }
        throw InstallError.TimedOut(step.Title);
    }

    /// <summary>
    /// Returns true when the hub at the reached private address serves this PC, and throws when it
    /// keeps refusing after the script made no code.
    /// </summary>
    private async Task<bool> OwnsTheHubAsync(InstallStep step, IReadOnlyList<string> log, CancellationToken cancel)
    {
        // Once the script prints NoCodeMade, the flag stays set for the rest of this wait.
        if (log.Any(l => l.Contains(NoCodeMade, StringComparison.Ordinal)))
            installerMadeNoCode = true;
        // The hub is only asked for when Reached is a private address.
        if (!ClaimCode.IsPrivateAddress(Reached.Host))
            return false;
        // The hub is looked for on Claim.HubPort at the reached host.
        var hub = new Uri($"http://{Reached.Host}:{Claim.HubPort}/");
        switch (await readHub(hub, cancel))
        {
            case HubRead.Serves:
                ownedHub = hub;
                return true;
            case HubRead.Refuses:
                hubRefusals++;
                // E.g. after NoCodeMade, the first refusal returns false and the second in a row
                // throws NotThisPcs.
                if (installerMadeNoCode && hubRefusals >= 2)
                    throw InstallError.Step(step.Title, NotThisPcs);
                return false;
            default:
                // Any answer other than serves or refuses breaks the run of refusals.
                hubRefusals = 0;
                return false;
        }
    }

    /// <summary>
    /// Starts the sign-in, then polls the watch program until the network reports on, an end, or
    /// the time runs out.
    /// </summary>
    private async Task<IReadOnlyList<string>> SignInAsync(IRemote remote, StepAction.SignIn signIn, InstallStep step,
        Action<InstallProgress> report, CancellationToken cancel)
    {
        // The start call must succeed; only the watch polls may fail.
        await SshAsync(remote, signIn.Start, step.Title, null, SignInStartLimit, cancel);
        var deadline = clock.Now.AddSeconds(signIn.Within);
        var shown = false;
        var answered = false;
        while (clock.Now < deadline)
        {
            var lines = await SshAsync(remote, signIn.Watch, step.Title, null, SignInCheckLimit, cancel,
                allowFailure: true);
            // Comes from the last poll alone, so an earlier answer is forgotten if the last poll
            // got none.
            answered = lines.Any(l => l.StartsWith("fleet-machine-name=", StringComparison.Ordinal));
            switch (NetworkSignIn.Read(lines))
            {
                case NetworkSignIn.Reading.On:
                    return lines;
                case NetworkSignIn.Reading.Ended ended:
                    throw InstallError.Step(step.Title,
                        ended.Says == "The link was not approved in time." && !shown
                            ? "Tailscale did not start on this server."
                            : ended.Says);
                case NetworkSignIn.Reading.Waiting { Link: not null }:
                    shown = true;
                    report(new InstallProgress(step.Id, step.Title, step.Says, ProgressState.Running, lines));
                    break;
            }
            await clock.DelayAsync(TimeSpan.FromSeconds(signIn.Every), cancel);
        }
        // With no answer on the last poll the step simply timed out; otherwise the message depends
        // on whether a link was shown.
        if (!answered)
            throw InstallError.TimedOut(step.Title);
        throw InstallError.Step(step.Title,
            shown ? "The link was not approved in time." : "Tailscale did not start on this server.");
    }

    /// <summary>
    /// Runs one call, records its lines and failure, and returns the lines when it exited 0 or
    /// failure is allowed.
    /// </summary>
    private async Task<IReadOnlyList<string>> SshAsync(IRemote remote, string program, string title,
        byte[]? stdin, double limit, CancellationToken cancel, bool allowFailure = false,
        Runs runs = Runs.Root, bool hide = true)
    {
        var (answer, lines) = await CallAsync(remote, program, stdin, limit, runs, cancel, hide);
        lastOutput = lines;
        lastFailure = answer.Failure;
        if (allowFailure || answer.ExitStatus == 0) return lines;
        ThrowFailure(title, answer, lines);
        // Without a connection failure, the last line is the error, or the exit status when
        // nothing was printed.
        throw InstallError.Step(title,
            lines.LastOrDefault() ?? $"The server answered {answer.ExitStatus}.");
    }

    /// <summary>
    /// Throws TimedOut for a timeout and a remote error for any other failure; returns when the
    /// call got through.
    /// </summary>
    private void ThrowFailure(string title, RemoteResult answer, IReadOnlyList<string> lines)
    {
        if (answer.Failure == RemoteFailure.TimedOut)
            throw InstallError.TimedOut(title);
        var failure = answer.Failure;
        // A call with no failure, no exit status and no lines is treated as NoAnswer.
        if (failure is null && answer.ExitStatus is null && lines.Count == 0)
            failure = RemoteFailure.NoAnswer;
        if (failure is not { } reason)
            return;
        var says = ServerCheck.Failed(Reached.Host, Reached.Port, Reached.User, reason,
            new RemoteLogin.AppKey(), firstRun, policy);
        throw InstallError.Remote(title, says, reason, Reached.Port, Reached.User, firstRun, policy);
    }

    /// <summary>
    /// Builds and runs one remote call, returning its answer and its trimmed, non-empty, optionally
    /// redacted lines.
    /// </summary>
    private async Task<(RemoteResult, IReadOnlyList<string>)> CallAsync(IRemote remote, string program,
        byte[]? stdin, double limit, Runs runs, CancellationToken cancel, bool hide = true)
    {
        // The password is fed only to root calls, and only after the check step set feedsSudo.
        var withPassword = runs == Runs.Root && feedsSudo && sudoPassword is { Length: > 0 };
        var command = InstallPlan.Command(program, Reached, withPassword ? Runs.RootWithPassword : runs);
        var input = stdin;
        byte[]? made = null;
        if (withPassword)
        {
            var password = Encoding.UTF8.GetBytes(sudoPassword!);
            // Stdin becomes password, newline, then the original input: a 5-byte password and 3
            // bytes of input make 9 bytes.
            made = new byte[password.Length + 1 + (stdin?.Length ?? 0)];
            password.CopyTo(made, 0);
            made[password.Length] = (byte)'\n';
            stdin?.CopyTo(made, password.Length + 1);
            CryptographicOperations.ZeroMemory(password);
            input = made;
        }
        var arrived = new List<string>();
        var kept = 0;
        try
        {
            // The installer's servers run Linux: at an address whose port is its own (the private one
            // the network step moved to included) a first key is recorded, and a changed one refused.
            var call = new RemoteCall(Reached.Remote, command, input, new RemoteLogin.AppKey(),
                Servers.ServerOps.HostKeyRuleFor(Reached, linux: true), RemoteCall.ConnectTimeout)
            {
                Limit = TimeSpan.FromSeconds(limit)
            };
            // Lines are gathered as they stream in, up to OutputLimit.
            var answer = await remote.RunAsync(call, line =>
            {
                if (kept > OutputLimit) return;
                kept += line.Length + 1;
                arrived.Add(line);
            }, cancel);
            // A cancelled call is thrown as cancellation rather than returned as a failure.
            if (answer.Failure == RemoteFailure.Canceled)
                throw new OperationCanceledException(cancel);
            // When nothing streamed, the whole output and error text are split into lines instead.
            if (arrived.Count == 0 && (answer.Output.Length > 0 || answer.Errors.Length > 0))
                arrived.AddRange((answer.Output + "\n" + answer.Errors).Split('\n'));
            var lines = arrived
                .Select(l => l.Trim(' ', '\t'))
                .Where(l => l.Length > 0)
                .Select(l => hide ? Hide(l) : l)
                .ToList();
            return (answer, lines);
        }
        finally
        {
            // The combined password input is zeroed after the call, whether it succeeded or threw.
            if (made is not null) CryptographicOperations.ZeroMemory(made);
        }
    }

    public string Redact(string text) => Hide(text);

    /// <summary>
    /// Applies the plan's redaction, then hides each recorded claim code, then each run of the sudo
    /// password's characters.
    /// </summary>
    private string Hide(string text)
    {
        var shown = plan.Redact(text);
        foreach (var secret in hidden)
            shown = shown.Replace(secret, "(not shown)", StringComparison.Ordinal);
        if (sudoPassword is not { Length: > 0 })
            return shown;
        // Matches the password as a span of its char array, so no string holding it is made.
        ReadOnlySpan<char> password = sudoPassword;
        if (shown.AsSpan().IndexOf(password) < 0)
            return shown;
        var built = new StringBuilder();
        var rest = shown.AsSpan();
        int at;
        while ((at = rest.IndexOf(password)) >= 0)
        {
            built.Append(rest[..at]).Append("(not shown)");
            rest = rest[(at + password.Length)..];
        }
        return built.Append(rest).ToString();
    }
}
