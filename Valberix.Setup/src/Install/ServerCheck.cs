namespace Valberix.Setup.Install;

using System.Globalization;
using Valberix.Remote;

/// <summary>The check that reads a server before an install touches it.</summary>
/// <remarks>
/// The flow can both build a party and join one, so there is one check for plainly that set of
/// facts rather than one per half. It installs nothing and touches no setting.
/// </remarks>
public static class ServerCheck
{
    public const string Title = "Read the server";

    /// <summary>What a system needs before the install will put Valberix on it.</summary>
    internal const int HubMemoryMegabytes = 1800,
        AgentMemoryMegabytes = 1800,
        FreeDiskMegabytes = 10240;

    /// <summary>
    /// These are the amounts shown to the user. The megabyte floors above sit under 2048 because a
    /// 2 GB plan reports less than 2048 MB in MemTotal.
    /// </summary>
    internal const string HubMemoryWords = "2 GB",
        AgentMemoryWords = "2 GB",
        FreeDiskWords = "10 GB";

    internal const double WaitEvery = 15d,
        WaitWithin = 1200d;

    /// <summary>What the server reports, once each, then its end.</summary>
    /// <remarks>
    /// Read with the user's own authority and nothing that asks for a password: sudo is only tried
    /// without one. A <c>PATH</c> that reaches the administrator's own tools is set whatever the
    /// shell's start-up files put on it. The closing <c>end=yes</c> is what marks a complete
    /// answer, so a truncated one cannot masquerade as a short one.
    /// </remarks>
    public const string Script = """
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

    /// <summary>The hosts the script tries to reach over HTTPS.</summary>
    public static readonly IReadOnlyList<string> Hosts =
        ["github.com", "tailscale.com", "claude.ai", "chatgpt.com"];

    /// <summary>What each name of <c>uname -m</c> calls here.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Architectures =
        new Dictionary<string, string>(StringComparer.Ordinal) { ["x86_64"] = "x86", ["aarch64"] = "Arm" };

    /// <summary>How long any one of the check's steps may take.</summary>
    internal static readonly TimeSpan Limit = TimeSpan.FromSeconds(120);

    /// <summary>Runs the reading and reads what it answered.</summary>
    public static async Task<Result> RunAsync(
        IRemote remote, InstallTarget target, InstallJob job, RemoteLogin login,
        bool holdsSudoPassword = false, string? tailnet = null, bool firstRun = true,
        PolicyPlace? policy = null, CancellationToken cancel = default)
    {
        if (target.Problem is { } problem)
        {
            return new(new Verdict.Stop(problem), null);
        }

        // The script goes to `sh -s` on standard input. Its body is one brace group with stdin
        // from /dev/null, so the shell reads the whole group before running it, and no command
        // inside can read the rest of the script as its own input.
        var call = new RemoteCall(
            target.Remote,
            InstallPlan.Command("/bin/sh -s", target, Runs.Login),
            System.Text.Encoding.UTF8.GetBytes(Script),
            login,
            HostKeyRule.TakeNew,
            RemoteCall.ConnectTimeout)
        { Limit = Limit };

        RemoteResult answer;
        try
        {
            // Any failure to run the call except cancellation becomes the plain "could not reach"
            // stop. The filter lets cancellation through to the caller.
            answer = await remote.RunAsync(call, null, cancel);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the host is named, and the exception itself is not shown.
            return new(new Verdict.Stop(Unreached(target.Host)), null);
        }

        if (answer.Failure == RemoteFailure.Canceled)
        {
            // A cancelled call comes back as a failure value. Throwing here makes it end the same
            // way as a cancellation raised by the call.
            throw new OperationCanceledException(cancel);
        }

        // The server refused the app's key: if it names a password among its ways in, the flow
        // asks for one; otherwise the server takes keys only.
        if (answer.Failure == RemoteFailure.LoginRefused && login is RemoteLogin.AppKey)
        {
            return new(TakesPassword(answer.LoginWays)
                    ? new Verdict.NeedsPassword(PasswordNeed.Ssh)
                    : new Verdict.KeysOnly(KeysOnly(target.Host)),
                null);
        }

        // A refused password login lands here rather than above, so Failed can name the password
        // and the user.
        if (answer.Failure is { } failure)
        {
            return new(new Verdict.Stop(Failed(target.Host, target.Port, target.User, failure, login, firstRun, policy)), null);
        }

        // A reading that lacks end=yes, a user or a numeric uid counts as no answer, not as a
        // server that fails the checks.
        var reading = Read(answer.Output);
        if (reading is null)
        {
            return new(new Verdict.Stop(NoAnswer(target.Host)), null);
        }

        return new(VerdictOf(reading, job, target.Port, holdsSudoPassword, tailnet), reading);
    }

    /// <summary>The fields the script reports that the flow acts on, set exactly as it reports them.</summary>
    public sealed record Reading(
        string User,
        int Uid,
        Sudo Sudo,
        string System,
        string Version,
        string SystemName,
        string Arch,
        int? MemoryMB,
        int? DiskFreeMB,
        bool Systemd,
        bool Ipv4Route,
        IReadOnlyDictionary<string, Reach> Reaches,
        CloudInit CloudInit,
        bool DpkgLock,
        IReadOnlyList<Listener> Listeners,
        Firewall Firewall,
        TailscaleState Tailscale,
        string? Tailnet);

    /// <summary>How much administrator power the account has.</summary>
    public enum Sudo
    {
        Root,
        Nopasswd,
        Password,
        None,
    }

    /// <summary>Whether the server's sign-in ways include a password; no named way at all counts as yes.</summary>
    internal static bool TakesPassword(IReadOnlyList<string>? ways) =>
        ways is not { Count: > 0 } || ways.Contains("password", StringComparer.Ordinal) ||
        ways.Contains("keyboard-interactive", StringComparer.Ordinal);

    /// <summary>A host as the reading reached it, three ways and not a boolean.</summary>
    public enum Reach
    {
        /// <summary>Answered.</summary>
        Yes,

        /// <summary>Did not answer, with a tool present to have asked.</summary>
        No,

        /// <summary>No tool on the server to ask with, so no answer.</summary>
        None,
    }

    /// <summary>What the provider's first boot is doing.</summary>
    public enum CloudInit
    {
        Running,
        Done,

        /// <summary>The provider's setup tool is not here, or was never recorded.</summary>
        None,
    }

    /// <summary>Tailscale on the server.</summary>
    public enum TailscaleState
    {
        /// <summary>Not installed.</summary>
        None,
        LoggedOut,
        Running,
    }

    /// <summary>The host firewall, as far as a present tool can say.</summary>
    public enum Firewall
    {
        Active,
        Inactive,

        /// <summary>No firewall here at all, which is not the same as an inactive one.</summary>
        Absent,
    }

    /// <summary>One port the server listens on where other machines can reach it.</summary>
    public sealed record Listener(string Proto, int Port, string Process);

    /// <summary>Where the Tailscale policy is kept, as far as the flow knows.</summary>
    public sealed record PolicyPlace(string? Address, bool Tool);

    /// <summary>One answer of the check, and the server as it reported itself.</summary>
    public sealed record Result(Verdict Verdict, Reading? Reading);

    /// <summary>What the reading says the install may do.</summary>
    public abstract record Verdict
    {
        /// <summary>
        /// The private constructor keeps the set of verdicts closed to the records nested here, so
        /// a switch over them can list every case.
        /// </summary>
        private Verdict()
        {
        }

        /// <summary>The server will accept the install; <c>Changes</c> says what it changes there.</summary>
        public sealed record Ready(string Summary, string Changes) : Verdict;

        /// <summary>The server cannot be read yet, and asking again later will say more.</summary>
        public sealed record Wait(string Says) : Verdict;

        /// <summary>A password is needed before the check can go on.</summary>
        public sealed record NeedsPassword(PasswordNeed Need) : Verdict;

        /// <summary>The server takes SSH keys only, so a password cannot open it.</summary>
        public sealed record KeysOnly(string Says) : Verdict;

        /// <summary>Nothing may be installed, and no amount of asking will change that.</summary>
        public sealed record Stop(string Says) : Verdict;
    }

    /// <summary>Which password the flow needs.</summary>
    public enum PasswordNeed
    {
        Ssh,
        Sudo,
    }

    /// <summary>Decides the verdict from what the script reported.</summary>
    public static Verdict VerdictOf(
        Reading reading, InstallJob job, int sshPort = 22, bool holdsSudoPassword = false, string? tailnet = null)
    {
        // The server's os-release ID and VERSION_ID must both match one supported system exactly.
        // A newer point release of a supported system still stops here.
        if (InstallPlan.Systems(job).FirstOrDefault(
            s => s.Id == reading.System && s.Version == reading.Version) is not { } system)
        {
            // The stop carries the job's own text on the systems it supports.
            return new Verdict.Stop((job == InstallJob.Hub ? InstallPlan.HubSystems : InstallPlan.JoinSystems));
        }

        // An empty Arch means uname -m printed nothing, which is worded apart from a named but
        // unsupported machine.
        if (!Architectures.TryGetValue(reading.Arch, out var arch))
        {
            return new Verdict.Stop(reading.Arch.Length == 0
                ? "This server is of an unknown kind, and this install needs a 64-bit x86 or Arm server."
                : $"This server is a {reading.Arch} machine, and this install needs a 64-bit x86 or Arm server.");
        }

        if (!reading.Systemd)
        {
            return new Verdict.Stop("This server does not run systemd, and this install needs a full VPS that does.");
        }

        // All hard stops come before the sudo password request and before the waits. A user is
        // never asked for a password, or told to wait, for a server that would be refused anyway.
        if (reading.Sudo == Sudo.None)
        {
            return new Verdict.Stop(NotRoot(reading.User));
        }

        var memory = job == InstallJob.Hub ? HubMemoryMegabytes : AgentMemoryMegabytes;
        var memoryWords = job == InstallJob.Hub ? HubMemoryWords : AgentMemoryWords;

        // Memory or disk that could not be read is null and passes. Only a number read below the
        // floor stops.
        if (reading.MemoryMB is { } have && have < memory)
        {
            return new Verdict.Stop(job == InstallJob.Hub
                ? $"This server has {Size(have)} of memory, and the hub needs about {memoryWords}. Choose a plan with more memory."
                : $"This server has {Size(have)} of memory, and a server for agents needs about {memoryWords}. Choose a plan with more memory.");
        }

        if (reading.DiskFreeMB is { } free && free < FreeDiskMegabytes)
        {
            return new Verdict.Stop($"This server has {Size(free)} of free disk, and the install needs about {FreeDiskWords}. Free some space, or choose a bigger disk.");
        }

        if (!reading.Ipv4Route)
        {
            return new Verdict.Stop("This server has no IPv4 route now, and GitHub answers over IPv4 only. Restart the server. If it still has no route, give it a public IPv4 address at your provider.");
        }

        // Only Reach.No counts as blocked. A host with no line, or with no curl or wget to ask
        // (Reach.None), does not stop the install.
        bool Blocked(string host) => reading.Reaches.TryGetValue(host, out var reach) && reach == Reach.No;

        string[] names = ["claude.ai", "chatgpt.com"];
        // github.com and tailscale.com must be reachable for every job. The two assistant hosts
        // stop only a join, and only when both fail, since reaching one is enough.
        var blockedHubs = Hosts.Where(host => !names.Contains(host, StringComparer.Ordinal) && Blocked(host)).ToList();

        if (job == InstallJob.Join && names.All(Blocked))
        {
            blockedHubs.AddRange(names);
        }

        if (blockedHubs.Count > 0)
        {
            return new Verdict.Stop($"This server cannot reach {Spoken(blockedHubs, "or")} over HTTPS. Let it make outgoing HTTPS connections.");
        }

        // The comparison ignores case. It applies only when the caller names a tailnet and the
        // server is running Tailscale and reported a name.
        if (tailnet is not null && reading.Tailscale == TailscaleState.Running && reading.Tailnet is { } other &&
            !string.Equals(other.ToLowerInvariant(), tailnet.ToLowerInvariant(), StringComparison.Ordinal))
        {
            return new Verdict.Stop($"This server is on another Tailscale network, {other}. Run tailscale logout on it, then check again.");
        }

        // The sudo password is asked for only after every stop has passed, and before any wait.
        if (reading.Sudo == Sudo.Password && !holdsSudoPassword)
        {
            return new Verdict.NeedsPassword(PasswordNeed.Sudo);
        }

        // A running cloud-init or a held dpkg lock gives Wait, not Stop, because both clear on
        // their own.
        if (reading.CloudInit == CloudInit.Running)
        {
            return new Verdict.Wait("The server is still setting itself up after its first start.");
        }

        if (reading.DpkgLock)
        {
            return new Verdict.Wait("The server is installing its updates.");
        }

        // Example summary: 1900 MB of memory reads as "2 GB" (1900 / 1024 ≈ 1.86, rounded),
        // followed by "x86" or "Arm" from Architectures.
        return new Verdict.Ready(
            $"{system.Name} {system.Version} · {RoundGigabytes(reading.MemoryMB)} · {arch}", Changes(reading, sshPort));
    }

    /// <summary>The one line that says what the install changes on this server.</summary>
    internal static string Changes(Reading reading, int sshPort)
    {
        // Only TCP ports are counted, since UDP listeners do not appear in the sentence. The SSH
        // port and any sshd or ssh process are left out because SSH itself moves to Tailscale.
        var ports = reading.Listeners
            .Where(l => l.Proto == "tcp" && l.Port != sshPort && l.Process is not ("sshd" or "ssh"))
            .Select(l => l.Port).Distinct().Order().ToList();

        // Example: listeners on 443 and 80 give "SSH moves to Tailscale. Ports 80 and 443 stay
        // open."
        return ports.Count switch
        {
            0 => "SSH moves to Tailscale.",
            1 => $"SSH moves to Tailscale. Port {ports[0]} stays open.",
            _ => $"SSH moves to Tailscale. Ports {Spoken(ports.Select(p => p.ToString(CultureInfo.InvariantCulture)).ToList(), "and")} stay open.",
        };
    }

    public static string NotRoot(string user) =>
        $"The user {user} is not root on that server. Give a user that is root, or that can become root.";

    public static string Unreached(string server) =>
        $"This PC could not reach {server} over SSH.";

    public static string NoAnswer(string server) =>
        $"{server} did not answer the check. Give a user that can run commands there.";

    public static string HostKeyChanged(string server, bool firstRun) => firstRun
        ? $"{server} answers with another host key than this PC knows. If the server was rebuilt, start again."
        : $"{server} answers with another host key than this PC knows. If the server was rebuilt, remove it and add it again.";

    public static string HostKeyUnknown(string server, bool firstRun) => firstRun
        ? $"This PC has no host key on record for {server}. Start again."
        : $"This PC has no host key on record for {server}. Remove the server and add it again.";

    public static string KeyRefused(string server) =>
        $"{server} did not take this PC's SSH key. Check the server again.";

    public static string KeysOnly(string server) =>
        $"{server} takes SSH keys only, so a password cannot open it. Choose its key.";

    public static string PasswordRefused(string server, string user) =>
        $"{server} did not take that password for {user}.";

    /// <summary>The sentence for a connection that failed before any login.</summary>
    public static string Unreached(string server, int port, RemoteFailure failure, PolicyPlace? policy = null)
    {
        // The port is written in invariant digits, so the sentence shows it the same way in every
        // locale.
        var on = port.ToString(CultureInfo.InvariantCulture);

        return failure switch
        {
            RemoteFailure.NotFound => $"This PC could not find {server}. Check its address.",
            RemoteFailure.Refused => $"{server} refused SSH on port {on}. Check that SSH runs on that port and lets this PC in.",
            RemoteFailure.Closed => $"{server} closed the SSH connection before any login. Check that it lets this PC in.",
            RemoteFailure.NoAnswer when ClaimCode.IsPrivateAddress(server) => Dropped(server, on, policy),
            RemoteFailure.NoAnswer => $"{server} did not answer SSH on port {on}. Check that the server is on and that its firewall lets SSH in.",
            _ => Unreached(server),
        };
    }

    /// <summary>No answer from a private address, where the Tailscale policy may be what blocks it.</summary>
    private static string Dropped(string server, string port, PolicyPlace? policy)
    {
        var on = $"tcp:{port}";

        // A known policy address takes precedence over the mention of another tool. With neither,
        // the sentence names the policy in general.
        return policy?.Address is { } at
            ? $"{server} did not answer SSH on port {port}. Check that the server is on, and that your Tailscale policy in {at} lets this PC reach it on {on}."
            : policy?.Tool == true
            ? $"{server} did not answer SSH on port {port}. Check that the server is on, and that your Tailscale policy, which another tool keeps, lets this PC reach it on {on}."
            : $"{server} did not answer SSH on port {port}. Check that the server is on, and that your Tailscale policy lets this PC reach it on {on}.";
    }

    /// <summary>Turns one of the connection's failures into its sentence.</summary>
    public static string Failed(string server, int port, string user, RemoteFailure failure, RemoteLogin login, bool firstRun, PolicyPlace? policy = null) =>
        failure switch
        {
            RemoteFailure.HostKeyChanged => HostKeyChanged(server, firstRun),
            RemoteFailure.HostKeyUnknown => HostKeyUnknown(server, firstRun),
            RemoteFailure.LoginRefused when login is RemoteLogin.PasswordOnce => PasswordRefused(server, user),
            RemoteFailure.LoginRefused => KeyRefused(server),
            RemoteFailure.LoginNotOffered => KeysOnly(server),
            _ => Unreached(server, port, failure, policy),
        };

    /// <summary><c>a</c>, <c>a and b</c>, then <c>a, b and c</c>.</summary>
    internal static string Spoken(IReadOnlyList<string> items, string last) => items.Count <= 1
        ? items.FirstOrDefault() ?? ""
        : string.Join(", ", items.Take(items.Count - 1)) + $" {last} " + items[^1];

    /// <summary>A size in megabytes, said in MB below 1000 and in GB from there.</summary>
    internal static string Size(int megabytes)
    {
        // Negative input reads as 0 MB.
        var total = Math.Max(megabytes, 0);
        // The switch is at 1000 MB, but gigabytes are worked out with 1024. So 1000 MB reads as
        // "1.0 GB", and 1536 MB as "1.5 GB", with the decimal mark of the user's culture.
        return Math.Round((double)total, MidpointRounding.AwayFromZero) switch
        {
            < 1000 => $"{(int)Math.Round((double)total, MidpointRounding.AwayFromZero)} MB",
            _ => ((double)total / 1024).ToString("N1", CultureInfo.CurrentCulture) + " GB",
        };
    }

    /// <summary>A whole-gigabyte label that never reads as nothing: a 512 MB plan is still 1 GB here.</summary>
    internal static string RoundGigabytes(int? megabytes) => megabytes is not { } amount ? "memory not read" :
        $"{Math.Max(1, (int)Math.Round((double)amount / 1024, MidpointRounding.AwayFromZero))} GB";

    /// <summary>Splits the script's output apart. <c>null</c> if no <c>end=yes</c> arrived, the mark of a complete answer.</summary>
    public static Reading? Read(string output)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var reaches = new Dictionary<string, Reach>(StringComparer.Ordinal);
        var listeners = new List<Listener>();

        foreach (var raw in Lines(output))
        {
            // Only spaces and tabs are trimmed, so indentation from the shell does not change a
            // key.
            var line = raw.Trim([' ', '\t']);
            var i = line.IndexOf('=');
            // Lines with no '=' or nothing before it are skipped, not treated as errors.
            if (i <= 0)
            {
                continue;
            }

            var key = line[..i];
            var value = line[(i + 1)..];

            switch (key)
            {
                case "reach":
                    // Only the hosts in Hosts are kept, with a word the script writes. Anything
                    // else is dropped, and that host then counts as not blocked.
                    if (value.Split(' ', 2) is [var host, var said]
                        && Hosts.Contains(host)
                        && ReachOf(said) is { } reach)
                    {
                        reaches[host] = reach;
                    }

                    break;

                case "listen":
                    var parts = value.Split('/', 3);
                    // A protocol and port already seen is kept once, and the first process name
                    // stays. The same port heard on IPv4 and IPv6 gives one listener.
                    if (parts.Length == 3 && parts[0] is "tcp" or "udp"
                        && WholeNumber(parts[1], out var port) && port is >= 1 and <= 65535
                        && !listeners.Any(l => l.Proto == parts[0] && l.Port == port))
                    {
                        // An empty process name becomes "-", the same mark the script writes when
                        // ss names none.
                        listeners.Add(new Listener(parts[0], port, parts[2].Length == 0 ? "-" : parts[2]));
                    }

                    break;

                default:
                    // The first value for a key wins. A later repeated line never replaces an
                    // earlier one.
                    values.TryAdd(key, value);
                    break;
            }
        }

        // These are the fields without which a reading is refused. Everything else falls back to
        // an empty string, null, false or the None-like value.
        if (values.GetValueOrDefault("end") != "yes" || !values.TryGetValue("user", out var user) || user.Length == 0 ||
            !values.TryGetValue("uid", out var uidText) || !WholeNumber(uidText, out var uid))
        {
            return null;
        }

        // Any word other than the two known ones, or no line at all, reads as Tailscale not
        // installed.
        var tailscale = values.GetValueOrDefault("tailscale") switch
        {
            "running" => TailscaleState.Running,
            "loggedout" => TailscaleState.LoggedOut,
            _ => TailscaleState.None,
        };

        return new Reading(
            User: user,
            Uid: uid,
            Sudo: values.GetValueOrDefault("sudo") switch
            {
                "root" => Sudo.Root,
                "nopasswd" => Sudo.Nopasswd,
                "password" => Sudo.Password,
                _ => Sudo.None,
            },
            System: values.GetValueOrDefault("os_id") ?? "",
            Version: values.GetValueOrDefault("os_version") ?? "",
            SystemName: values.GetValueOrDefault("os_name") ?? "",
            Arch: values.GetValueOrDefault("arch") ?? "",
            MemoryMB: values.TryGetValue("memory_mb", out var memory) && WholeNumber(memory, out var m) ? m : null,
            DiskFreeMB: values.TryGetValue("disk_free_mb", out var disk) && WholeNumber(disk, out var d) ? d : null,
            Systemd: values.GetValueOrDefault("systemd") == "yes",
            Ipv4Route: values.GetValueOrDefault("ipv4_route") == "yes",
            Reaches: reaches,
            CloudInit: values.GetValueOrDefault("cloud_init") switch
            {
                "running" => CloudInit.Running,
                "done" => CloudInit.Done,
                _ => CloudInit.None,
            },
            DpkgLock: values.GetValueOrDefault("dpkg_lock") == "yes",
            Listeners: listeners.OrderBy(l => l.Proto, StringComparer.Ordinal).ThenBy(l => l.Port).ToList(),
            Firewall: values.GetValueOrDefault("ufw") switch
            {
                "active" => Firewall.Active,
                "inactive" => Firewall.Inactive,
                _ => Firewall.Absent,
            },
            Tailscale: tailscale,
            Tailnet: tailscale == TailscaleState.Running && values.TryGetValue("tailnet", out var tailnet)
                && tailnet.Length > 0
                ? tailnet
                : null);
    }

    /// <summary>One host's answer as the script wrote it, or <c>null</c> for a word it does not write.</summary>
    private static Reach? ReachOf(string said) => said switch
    {
        "yes" => Reach.Yes,
        "no" => Reach.No,
        "none" => Reach.None,
        _ => null,
    };

    /// <summary>
    /// An optional leading sign is allowed, but no spaces or group separators, so "-5" parses and "
    /// 5" or "1,024" do not. Empty text is always rejected.
    /// </summary>
    internal static bool WholeNumber(string text, out int value) =>
        int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) &&
        text.Length > 0 && text.Trim().Length == text.Length;

    /// <summary>
    /// Every line-break character is a separator, so CRLF output splits cleanly. The empty pieces
    /// between \r and \n are dropped.
    /// </summary>
    internal static IEnumerable<string> Lines(string text) =>
        text.Split(['\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029'], StringSplitOptions.RemoveEmptyEntries);
}
