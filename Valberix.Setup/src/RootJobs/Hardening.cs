using System.Text.Json;
using Valberix.Owner.Reads;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

/// <summary>hubsetup.py's hardening, ported: the sshd overlay and the machine-wide npm rule, written by one root
/// program. The sshd overlay's mode must be 0644 exactly.</summary>
public static class Hardening
{
    /// <summary>The folder sshd reads its overlays from.</summary>
    public const string SshdFolder = "/etc/ssh/sshd_config.d";

    /// <summary>The keys-only overlay.</summary>
    public const string SshdFile = SshdFolder + "/10-fleet-hardening.conf";

    /// <summary>The overlay's bytes, with plain \n line endings and no BOM, so that a correct overlay on disk compares
    /// equal and is not written again.</summary>
    public const string SshdText =
        "# Valberix's join writes this file (hubsetup.py harden): SSH takes keys only, and no X11 forwarding.\n" +
        "PasswordAuthentication no\n" +
        "KbdInteractiveAuthentication no\n" +
        "X11Forwarding no\n";

    /// <summary>The machine-wide npm configuration file.</summary>
    public const string Npmrc = "/etc/npmrc";

    /// <summary>npm's minimum release age rule.</summary>
    public const string NpmRule = "min-release-age=7";

    /// <summary>The job's ending line: sshd's state and npm's state in one line.</summary>
    internal const string Mark = "valberix-hardening";

    /// <summary>The program's first line, printed before it changes anything.</summary>
    public const string Started = "valberix-hardening-started";

    /// <summary>The sweep's coverage: a hub that carries a hardening record and is not a Mac, or a joined Linux
    /// member.</summary>
    public static bool Applies(ServerEntry server)
    {
        // A hub counts only with a readable hardening record and not on a Mac; any other machine
        // must be a joined Linux member.
        return server.Hub
            ? HubHardening.Read(server.Hardening) != null && !server.IsMac
            : server is { Kind: "linux", Joined: true };
    }

    /// <summary>What this machine's reading shows: Unread while its job is open, within an hour of its join or of a
    /// hub's claim, or when the reading is not current; Faulty when either fact is false; Holds when SSH takes keys
    /// only.</summary>
    public static SweepReading ReadingOf(ServerEntry server, JoinState join, double time)
    {
        // An open job may be changing the machine, so its facts are not judged yet.
        if (!Applies(server) || server.Job?.IsOpen == true) return SweepReading.Unread;
        // The join applies only to this server's name; within 3600 seconds of it, for example
        // created at 1000 and read at 4599, nothing is judged.
        if (join != null && join.Server == server.Name && time - join.Created < 3600) return SweepReading.Unread;
        bool? sshKeysOnly, npmRule;
        if (server.Hub)
        {
            var facts = HubHardening.Read(server.Hardening);
            // A hub is judged only from a current record that carries a claim time at least an
            // hour old.
            if (facts == null || !facts.IsCurrent(time)
                || facts.ClaimedAt is not { } since || time - since < 3600) return SweepReading.Unread;
            sshKeysOnly = facts.SshKeysOnly;
            npmRule = facts.NpmRule;
        }
        else
        {
            // A member's facts count only from a current reading whose source is the server itself
            // and which carries security facts.
            if (server.Reading is not { Source: "server", Security: { } facts } || !server.Reading.IsCurrent(time)) return SweepReading.Unread;
            sshKeysOnly = facts.SshKeysOnly;
            npmRule = facts.NpmRule;
        }
        // Any false fact is Faulty even when the other is unknown; Holds needs SSH true but takes
        // an unknown npm rule, so SSH true with npm null holds, while SSH null with npm true stays
        // Unread.
        return sshKeysOnly == false || npmRule == false ? SweepReading.Faulty
            : sshKeysOnly == true ? SweepReading.Holds
            : SweepReading.Unread;
    }

    /// <summary>The root program: writes the overlay beside the old one, swaps it in and lets sshd -t judge it (a
    /// refused overlay is rolled back), reloads ssh and checks sshd -T; then adds the npm rule unless a value is
    /// already set.</summary>
    public static string Program()
    {
        // Every path the program touches is built on r, so all its reads and writes land under
        // this prefix.
        var home = InstallPlan.Quote("");
        var overlay = InstallPlan.Quote(SshdText);
        // The started line comes first, and a failed print exits before any change, so that
        // Outcome can tell NotStarted from Failed. Without an authorized key holding a
        // non-comment, non-blank line, sshd is left alone, because keys only would lock out every
        // login. The overlay goes live only after a copy of any old one is kept; a refused overlay
        // is replaced by that copy or removed. ssh ends as off, no-key, no-folder, not-written,
        // refused, not-yet or keys-only; npm ends as held, made or failed.
        return $"printf '\\n%s\\n' {Started} || exit 1\n" +
            $"r={home}; d=\"$r{SshdFolder}\"; f=\"$r{SshdFile}\"; s=; n=; b=\n" +
            // No active ssh service: no connection to protect.
            "if ! systemctl is-active ssh.service ssh.socket 2>/dev/null | grep -qx active; then s=off\n" +
            "elif ! ( for k in \"$r\"/root/.ssh/authorized_keys \"$r\"/root/.ssh/authorized_keys2 \"$r\"/home/*/.ssh/authorized_keys \"$r\"/home/*/.ssh/authorized_keys2; do\n" +
            "  [ -f \"$k\" ] && grep -qv -e '^[[:space:]]*#' -e '^[[:space:]]*$' \"$k\" && exit 0; done; exit 1 ); then s=no-key\n" +
            $"elif [ ! -d \"$d\" ]; then s=no-folder\n" +
            // sshd -t needs its privsep directory.
            $"else\n" +
            $"  [ -d \"$r/run/sshd\" ] || {{ mkdir \"$r/run/sshd\" && chmod 755 \"$r/run/sshd\"; }} 2>/dev/null\n" +
            // write beside, swap, then sshd's own judgment with the overlay in place — a refused overlay goes.
            $"  n=$(mktemp \"$d/.fleet-XXXXXX\") && printf '%s' {overlay} > \"$n\" && chmod 644 \"$n\" || s=not-written\n" +
            "  if [ -z \"$s\" ] && ! cmp -s \"$n\" \"$f\"; then\n" +
            "    if [ -f \"$f\" ]; then b=$(mktemp \"$d/.fleet-XXXXXX\") && cp -p \"$f\" \"$b\" || s=not-written; fi\n" +
            "    if [ -z \"$s\" ]; then\n" +
            "      mv -f \"$n\" \"$f\"; n=\n" +
            "      if ! o=$(sshd -t 2>&1); then\n" +
            "        if [ -n \"$b\" ]; then mv -f \"$b\" \"$f\"; b=; else rm -f \"$f\"; fi\n" +
            "        printf '%s\\n' \"$o\" | tail -n 3; s=refused\n" +
            "      fi\n" +
            "    fi\n" +
            "  fi\n" +
            "  [ -z \"$n\" ] || rm -f \"$n\"; [ -z \"$b\" ] || rm -f \"$b\"\n" +
            "  if [ -z \"$s\" ]; then\n" +
            "    systemctl try-reload-or-restart ssh.service >/dev/null 2>&1\n" +
            "    t=$(sshd -T 2>/dev/null)\n" +
            "    if printf '%s\\n' \"$t\" | grep -qx 'passwordauthentication no' && printf '%s\\n' \"$t\" | grep -qx 'kbdinteractiveauthentication no' && printf '%s\\n' \"$t\" | grep -qx 'x11forwarding no'; then s=keys-only; else s=not-yet; fi\n" +
            "  fi\n" +
            "fi\n" +
            "m=\"$r" + Npmrc + "\"\n" +
            $"if [ -f \"$m\" ] && grep -q '^[[:space:]]*min-release-age[[:space:]]*=' \"$m\"; then p=held\n" +
            // An existing file is only ever appended to, never replaced.
            $"elif [ ! -e \"$m\" ]; then\n" +
            $"  if printf '%s\\n' '{NpmRule}' > \"$m\" && chmod 644 \"$m\"; then p=made; else p=failed; fi\n" +
            $"elif {{ [ -z \"$(tail -c1 \"$m\")\" ] || echo; printf '%s\\n' '{NpmRule}'; }} >> \"$m\"; then p=made\n" +
            $"else p=failed\n" +
            $"fi\n" +
            $"echo \"{Mark} ssh=$s npm=$p\"";
    }

    /// <summary>Reads the program's output into an outcome. A failure carries the last lines the program printed
    /// before its ending line.</summary>
    public static SweepOutcome Outcome(string output)
    {
        var lines = RootJob.Lines(output);
        // Only the started line is removed, so a drop in count shows that the program began.
        var finished = lines.Where(l => l != Started).ToList();
        // The trailing space keeps the started line, which shares this prefix, from matching.
        var mark = finished.FindLast(l => l.StartsWith(Mark + " ", StringComparison.Ordinal));
        if (mark == null)
        {
            var last = finished.FindLast(l => l.Length > 0);
            var why = last == null ? "nothing" : RootJob.Prefix(last, 200);
            return finished.Count != lines.Count ? new SweepOutcome.Failed($"the program started and did not end: {why}")
                : new SweepOutcome.NotStarted($"the program did not start: {why}");
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // The leading mark word is skipped; words with an empty name or value are ignored, and a
        // repeated name keeps its last value.
        foreach (var word in mark.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            var cut = word.IndexOf('=');
            if (cut > 0 && cut < word.Length - 1) values[word[..cut]] = word[(cut + 1)..];
        }
        var ssh = values.GetValueOrDefault("ssh", ""); var npm = values.GetValueOrDefault("npm", "");
        // A machine without keys is left as it is.
        if (ssh == "no-key") return new SweepOutcome.LeftAsItIs();
        var clean = ssh is "keys-only" or "off" && npm is "held" or "made";
        if (clean) return new SweepOutcome.Holds();
        // The last three non-blank lines before the mark, where a refused sshd -t prints its tail.
        var detail = string.Join(" ", finished.TakeWhile(l => l != mark).Where(l => l.Length > 0).TakeLast(3));
        // A missing value shows as "?", as in "ssh refused, npm held: …".
        return new SweepOutcome.Failed($"ssh {(ssh.Length == 0 ? "?" : ssh)}, npm {(npm.Length == 0 ? "?" : npm)}"
            + (detail.Length == 0 ? "" : ": " + RootJob.Prefix(detail, 300)));
    }
}

/// <summary>A hub's hardening facts as its record carries them.</summary>
public sealed record HubHardening(bool? SshKeysOnly, bool? NpmRule, double? At, double? ClaimedAt)
{
    /// <summary>Null when there is no record; a fact or time of the wrong kind reads as null.</summary>
    public static HubHardening? Read(JsonElement? value)
    {
        if (value is not { } given || given.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        // Only JSON true or false counts; strings such as "true" read as null.
        bool? Fact(string name) =>
            RootServer.Member(given, name) is { ValueKind: JsonValueKind.True or JsonValueKind.False } fact ? fact.GetBoolean() : null;
        // Only finite JSON numbers count as times.
        double? Time(string name) =>
            RootServer.Member(given, name) is { ValueKind: JsonValueKind.Number } time && time.TryGetDouble(out var seconds) && double.IsFinite(seconds)
                ? seconds : null;
        return new HubHardening(Fact("ssh_keys_only"), Fact("npm_rule"), Time("at"), Time("claimed_at"));
    }

    /// <summary>Current for ten minutes after <see cref="At"/>, allowing five seconds of clock skew.</summary>
    public bool IsCurrent(double time)
    {
        // With At at 1000, times from 995 up to but not including 1600 are current.
        return At is { } at && time - at >= -5 && time - at < 600;
    }
}
