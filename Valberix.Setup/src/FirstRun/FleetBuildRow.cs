using Valberix.Setup.Install;

namespace Valberix.Setup.FirstRun;

/// <summary>One row of the fleet window's live build display: what the
/// building box says, the whole minutes left (shown as figures under the bar),
/// the ordered steps' 0..1 progress that make up the bar, and whether the
/// action waited on is the owner's.</summary>
public sealed record FleetBuildRow(
    string? Words,        // what the device says - its own voice
    int? Minutes,          // whole minutes left (figures under the bar; the bar carries the progress); null = do not say
    IReadOnlyList<double>? Parts,    // the ordered steps' 0..1 progress; null = none known
    bool OwnersTurn)       // whether what is waited on now is the owner's
{
    /// <summary>Seconds a fresh server build is said to take before its plan's
    /// own steps.</summary>
    public const int BuildSeconds = 75;

    /// <summary>Seconds starting a prepared server is said to take; also the
    /// time assumed for a plan step without a measured time.</summary>
    public const int StartSeconds = 30;

    /// <summary>Of the bar, the share the start step fills; an install after a
    /// build fills the remaining 0.4.</summary>
    public const double StartShare = 0.6;

    /// <summary>Waiting on the owner's sign-in: the bar full, no clock, the
    /// owner's turn.</summary>
    public static FleetBuildRow SignIn { get; } = new("Waiting for your sign-in", null,
        new double[] { 1, 1, 1, 1 }, OwnersTurn: true);

    /// <summary>Nothing to show: no words, no clock, no bar.</summary>
    public static FleetBuildRow Ready { get; } = new(null, null, null, OwnersTurn: false);

    /// <summary>A server being made, or started when joining: the minutes are the
    /// start or build time plus the plan's steps.</summary>
    public static FleetBuildRow Building(bool joining, IReadOnlyList<string> plan) => new(
        joining ? "Starting your server" : "Making your server",
        MinutesOf((joining ? StartSeconds : BuildSeconds) + SecondsOf(plan)),
        new double[] { joining ? StartShare : 0.2, 0, 0, 0 }, OwnersTurn: false);

    /// <summary>A device waiting on the hub's server: the minutes its plan still
    /// takes, the start share filled.</summary>
    public static FleetBuildRow WaitsForHub(IReadOnlyList<string> plan) => new("Waiting for your hub", MinutesOf(SecondsOf(plan)),
        new double[] { StartShare, 0, 0, 0 }, OwnersTurn: false);

    /// <summary>This device's own start step; after a build the start share is
    /// already filled.</summary>
    public static FleetBuildRow Starting(IReadOnlyList<string> plan, bool afterBuild) => new("Starting your server", MinutesOf(SecondsOf(plan)),
        new double[] { afterBuild ? StartShare : 0, 0, 0, 0 }, OwnersTurn: false);

    /// <summary>A running install's report carried onto the bar: after a build
    /// its first step fills the part of the bar past the start share. No minutes
    /// are said while no step runs or no time is known.</summary>
    public static FleetBuildRow Installing(InstallPhases phases, string? joinFor = null, bool afterBuild = false)
    {
        // A joiner's verify step names the server it checks.
        var parts = phases.Parts.ToList();
        // After a build the start share is already filled, so the first step's own 0..1 is
        // squeezed into the remaining 0.4: 0 gives 0.6, 0.5 gives 0.8, 1 gives 1.0. The copy made
        // above leaves the install's own parts unchanged.
        if (afterBuild && parts.Count > 0) parts[0] = StartShare + 0.4 * parts[0];
        var words = phases.Status;
        // Only a join's verify step gets the server's name; every other step keeps the install's
        // own status wording.
        if (joinFor is not null && phases.Step == "verify") words = $"Checking {joinFor}'s server";
        // No running step means no minutes at all. A known time below one is shown as one, so a
        // running step never reads zero minutes.
        return new(words, phases.Step is null ? null : phases.MinutesLeft is int left ? Math.Max(1, left) : null,
            parts, OwnersTurn: false);
    }

    /// <summary>The owner's own install of a program: one minute shown, the bar
    /// full but for half of its last step.</summary>
    public static FleetBuildRow SettingUp(string program) => new("Installing " + program, 1,
        new double[] { 1, 1, 1, 1.0 / 2 }, OwnersTurn: false);

    /// <summary>What the plan's steps are said to take: each step's measured
    /// time, or <see cref="StartSeconds"/> for a step without one.</summary>
    internal static int SecondsOf(IReadOnlyList<string> plan) => plan.Sum(step => InstallPhases.Seconds.TryGetValue(step, out var s) ? s : StartSeconds);

    /// <summary>Seconds rounded up to whole minutes: at least one while
    /// anything is left to wait on.</summary>
    internal static int MinutesOf(int seconds) => Math.Max(1, (int)Math.Ceiling(seconds / 60.0));

    /// <summary>Rows compare by value, the parts by their sequence rather than
    /// the list's identity.</summary>
    public bool Equals(FleetBuildRow? other) =>
        other is not null && Words == other.Words && Minutes == other.Minutes && OwnersTurn == other.OwnersTurn
        && (Parts is null ? other.Parts is null : other.Parts is not null && Parts.SequenceEqual(other.Parts));

    /// <summary>
    /// The hash takes only the parts' count, not their values, so rows that are equal by sequence
    /// always hash alike. Rows that differ only in part values share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Words, Minutes, OwnersTurn, Parts?.Count);
}
