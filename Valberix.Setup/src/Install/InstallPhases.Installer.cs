using System.Globalization;
using System.Text.RegularExpressions;

namespace Valberix.Setup.Install;

public sealed partial record InstallPhases
{
    /// <summary>Seconds a step is given when <see cref="Seconds"/> does not list it.</summary>
    public const int OtherStep = 30;

    /// <summary>The phases an install is shown in, in order.</summary>
    public static readonly IReadOnlyList<string> Names = ["VPS", "Network", "Install", "Checks"];

    /// <summary>Seconds each step of an install is given.</summary>
    public static readonly IReadOnlyDictionary<string, int> Seconds = new Dictionary<string, int>
    {
        ["read"] = 15, ["network"] = 45, ["code"] = 15, ["plan"] = 5, ["start"] = 5,
        ["wait_claim"] = 30, ["claim"] = 10, ["wait_ready"] = 650, ["verify"] = 75, ["join"] = 360
    };

    /// <summary>How many numbered heading lines a step prints as it goes, each a share of its bar.</summary>
    public static readonly IReadOnlyDictionary<string, int> InstallerHeadings = new Dictionary<string, int>
    {
        ["wait_ready"] = 19
    };

    /// <summary>What a heading line says the install is doing.</summary>
    internal enum HeadingLine { StartingHub, InstallingValberix, Securing, Updates, Preparing, CheckingHub, CheckingServer, Unknown }

    /// <summary>The heading lines a hub's install prints, and what each says it is doing.</summary>
    internal static readonly IReadOnlyList<(string Line, HeadingLine Is)> HubHeadings =
    [
        ("this server and this copy of Valberix", HeadingLine.StartingHub),
        ("base packages", HeadingLine.StartingHub), ("the user", HeadingLine.StartingHub),
        ("the private network (Tailscale)", HeadingLine.StartingHub),
        ("the firewall: the private network only", HeadingLine.StartingHub),
        ("the Valberix repository on this hub", HeadingLine.StartingHub),
        ("the first team.json", HeadingLine.StartingHub),
        ("the root helpers that make an agent's OS user", HeadingLine.StartingHub),
        ("one OS user for each agent of this machine", HeadingLine.StartingHub),
        ("this server's vault", HeadingLine.StartingHub),
        ("the services fleet-hub", HeadingLine.StartingHub),
        ("each agent of this machine, under its own OS user", HeadingLine.StartingHub),
        ("the checks the owner can act on", HeadingLine.StartingHub),
        ("this fleet's own id", HeadingLine.StartingHub),
        ("the server service of this server", HeadingLine.StartingHub),
        ("security updates", HeadingLine.Updates),
        ("this server's own hardening", HeadingLine.Securing),
        ("the network: a kept connection keeps its speed", HeadingLine.Securing),
        ("verify", HeadingLine.CheckingHub),
    ];

    /// <summary>Same, for a server that joins.</summary>
    internal static readonly IReadOnlyList<(string Line, HeadingLine Is)> JoinHeadings =
    [
        ("base packages", HeadingLine.InstallingValberix),
        ("the user", HeadingLine.InstallingValberix),
        ("the firewall: the private network only", HeadingLine.Securing),
        ("this server's own hardening", HeadingLine.Securing),
        ("security updates", HeadingLine.Updates),
        ("the root helpers that make an agent's OS user", HeadingLine.Preparing),
        ("one OS user for each agent of this machine", HeadingLine.Preparing),
        ("this server's vault", HeadingLine.Preparing),
        ("verify", HeadingLine.CheckingServer),
    ];

    /// <summary>The words for the step an install is on: what its own heading line says it
    /// is doing, or otherwise what the step is.</summary>
    internal static string? StatusOf(InstallProgress step, bool join)
    {
        // Fixed steps have fixed words. The join and wait steps show what their last heading says,
        // or Starting your hub or Installing Valberix when no heading was printed or it is not
        // listed. Steps not listed here give null.
        return step.Step switch
        {
            "read" => "Starting your server",
            "network" => "Joining your private network",
            "code" or "plan" => "Copying the Valberix code",
            "start" => "Starting your hub",
            "claim" => "Linking your hub to this PC",
            "verify" => join ? "Checking your server" : "Checking your hub",
            "join" or "wait_claim" or "wait_ready" => HeadingOf(step, join) switch
            {
                HeadingLine l when l != HeadingLine.Unknown => l,
                _ => join ? HeadingLine.InstallingValberix : HeadingLine.StartingHub
            } switch
            {
                HeadingLine.StartingHub => "Starting your hub",
                HeadingLine.InstallingValberix => "Installing Valberix",
                HeadingLine.Securing => "Securing your server",
                HeadingLine.Updates => "Installing security updates",
                HeadingLine.Preparing => "Preparing your server for agents",
                HeadingLine.CheckingHub => "Checking your hub",
                HeadingLine.CheckingServer => "Checking your server",
                _ => null
            },
            _ => null
        };
    }

    /// <summary>What the last heading line of a waiting or joining step says it is doing:
    /// Unknown for a heading not listed, null for another step or when none was printed.</summary>
    internal static HeadingLine? HeadingOf(InstallProgress step, bool join)
    {
        // Only these steps print numbered headings.
        if (step.Step is not ("wait_claim" or "wait_ready" or "join")) return null;
        // Only headings with words count. Both sides are lowercased, so the match ignores case,
        // and the first listed prefix that fits wins.
        string? line = step.Lines.Select(InstallerStep).LastOrDefault(w => w is not null)?.ToLowerInvariant();
        // No heading yet gives null, not Unknown, so the held line is not kept for it.
        if (line is null) return null;
        foreach (var (prefix, phase) in join ? JoinHeadings : HubHeadings)
            if (line.StartsWith(prefix.ToLowerInvariant(), StringComparison.Ordinal)) return phase;
        // Unknown lets InstallHold keep showing the line said before it.
        return HeadingLine.Unknown;
    }

    /// <summary>The words of a numbered heading line after its number, or null for a line
    /// that is not one or has no words.</summary>
    public static string? InstallerStep(string line)
    {
        // Example: "Valberix step 3: base packages" gives "base packages", and "Valberix
        // step 3: " gives null.
        Match match = Heading().Match(line);
        if (!match.Success) return null;
        string wording = line[match.Length..].Trim(' ', '\t');
        return wording.Length == 0 ? null : wording;
    }

    /// <summary>Reads the number off a heading line, or null if the line is not one.</summary>
    internal static int? InstallerStepNumber(string line) => InstallerStep(line) is null ? null
                                                                   : int.Parse(new string([.. line["Valberix step ".Length..].TakeWhile(char.IsAsciiDigit).Take(9)]),
                                                                               NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>
    /// Anchored at the start, so InstallerStepNumber can skip the fixed prefix by its length. [0-9]
    /// takes only what char.IsAsciiDigit takes, so at least one digit is always read, and reading
    /// at most 9 keeps int.Parse within int range.
    /// </summary>
    [GeneratedRegex(@"\AValberix step [0-9]+: ", RegexOptions.CultureInvariant)]
    private static partial Regex Heading();
}
