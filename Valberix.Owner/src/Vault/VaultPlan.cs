namespace Valberix.Owner.Vault;

/// <summary>
/// The pin trust's place on the setup screen: what the three reads concern (the vault
/// it carries, the trust needs, why one cannot go ahead), and the step the app takes
/// next on its own. Composed into one place so the screen reads one value.
/// </summary>
public sealed record VaultPlan(
    VaultStep Step,
    VaultNeed? Vault = null,
    IReadOnlyList<VaultServerNeed>? Servers = null)
{
    /// <summary>Nothing needed, nothing owed.</summary>
    public static readonly VaultPlan None = new(VaultStep.Nothing);

    /// <summary>The words for a central vault whose program lags behind the hub's
    /// release, with the reason it gave.</summary>
    public static string CentralBehind(string reason)
    {
        // Trims, then drops one trailing period so the sentence does not end in two: " disk full.
        // " gives "...yet: disk full."
        string cause = reason.Trim();
        if (cause.EndsWith('.')) cause = cause[..^1];
        return "The central vault does not run the program of the hub's release yet: " + cause + ".";
    }

    /// <summary>The words for a hub whose clock differs from this PC's by more than
    /// the allowed skew.</summary>
    public const string ClockWords = "This PC's clock and the hub's clock differ by more than an hour.";

    /// <summary>The words for a hub that names another vault key than the one this
    /// PC pinned.</summary>
    public const string OtherKey = "The hub names another vault key than the one this PC pinned.";

    /// <summary>
    /// When a pass ran on another PC's owner key: trusting it would pin that key here
    /// for good. The remedy is a fresh key on this PC.
    /// </summary>
    public const string OtherOwner = "The central vault on the hub's server holds another PC's owner key.";

    /// <summary>
    /// The words for a server that was removed on this PC: its vault is not trusted
    /// from here by itself.
    /// </summary>
    public const string RemovedHere =
        "You removed this server on this PC, so Valberix does not trust its vault by itself. Select Try again to trust it.";

    /// <summary>How old a kept pin answer may be before it needs to be resigned.</summary>
    public const double PinRefresh = 7 * 24 * 3600.0;

    /// <summary>How long a pin resigned at the hub waits before the app asks it once
    /// more on its own.</summary>
    public const double ResignWait = 24 * 3600.0;

    /// <summary>How long a single determination that gave up waits before another one
    /// is tried unasked.</summary>
    public const double RetryEvery = 3600.0;

    /// <summary>The servers' needs. Empty when there are none.</summary>
    public IReadOnlyList<VaultServerNeed> ServerRows => Servers ?? Array.Empty<VaultServerNeed>();

    /// <summary>How far the clock read here may stand from the hub's before pins and
    /// recoveries cannot work.</summary>
    public const double ClockSkew = 3600.0;

    /// <summary>The clock word to show, or null when the two clocks are in tune. A hub
    /// that said nothing, and a clock not yet read, count as in tune: there is nothing
    /// to complain about.</summary>
    public static string? ClockProblem(double? hubTime, double? readAt)
        => hubTime is { } hub
           && readAt is { } read
           && Math.Abs(hub - read) > ClockSkew
            ? ClockWords : null;

    /// <summary>
    /// The next step the vault needs and whether one may be taken, from the channel's
    /// reading and the facts known on this PC.
    /// </summary>
    public static VaultPlan Of(VaultReading reading, VaultFacts facts)
    {
        // No reading, or one without a fleet id, asks for nothing.
        if (reading?.FleetId is null) return None;

        // Without a central vault, the first check that holds decides: another owner's pass, a key
        // on another PC, a given-up install, then a due install. No install record counts as due,
        // but only with the hub on record.
        if (reading.Central is not { } central)
        {
            // A pass that ran on another PC's owner key: the only way out is a key of this PC.
            if (facts.OtherOwner) return new(VaultStep.TakeOver, new VaultNeed.SetUp(OtherOwner));

            // The key is held on another PC: a key of this PC takes over.
            if (facts.KeyOtherPc) return new(VaultStep.TakeOver, new VaultNeed.SetUp(null));

            // An install that gave up waits, and the wait names what it gave up on.
            if (facts.Install is { GivenUp: true } given)
                return new(VaultStep.Nothing, new VaultNeed.Retry(VaultStep.Install, given.Reason));

            // Nothing on the server: the setup is the step to take once it is due.
            return facts.HubOnRecord && (facts.Install?.IsDue(facts.Now) ?? true)
                ? new(VaultStep.Install) : None;
        }
        // This is checked before key and pin, so a blocked vault never leads to a take-over.
        if (!central.Ok || central.Recipient is null) return None; // blocked already

        // The pin is bound to the central vault's recipient: without a held key and pin,
        // or with another pin, a key of this PC takes over.
        if (!facts.KeyHeld || facts.Pin is not { } pinned)
            return new(VaultStep.TakeOver, new VaultNeed.SetUp(null));
        if (pinned != central.Recipient)
            return new(VaultStep.TakeOver, new VaultNeed.SetUp(OtherKey));

        // Pins that can be trusted but are not yet, and trusted ones whose kept answer
        // is missing or older than a refresh and that were not resigned for a day.
        var opened = reading.Machines
            .Where(m => facts.RemovedKnown && m.CanBeTrusted && !m.IsTrusted
                        && !facts.Removed.Contains(m.Machine)
                        && facts.ConfirmedPins.GetValueOrDefault(m.Machine) != m.BrokerRecipient).ToList();
        // Both lists need the removed set known. Example: a trusted pin whose answer was kept
        // eight days ago (over PinRefresh, 604800 s) and that was last signed two days ago (over
        // ResignWait, 86400 s) is resigned.
        var resigned = reading.Machines
            .Where(m => facts.RemovedKnown && m.IsTrusted && m.KeptPinKnown
                        && !facts.Removed.Contains(m.Machine)
                        && (m.KeptPinAt is not { } kept || facts.Now - kept > PinRefresh)
                        && facts.Now - facts.SignedAt.GetValueOrDefault(m.Machine) >= ResignWait)
            .ToList();

        // The wait is per server, not one shared by the whole step: one server that
        // gave up must not hold the others back, and a resigned pin gets tried again
        // on its clock even while a held one is still in its wait.
        var opening = new HashSet<string>(opened.Select(m => m.Machine), StringComparer.Ordinal);
        // Machine names match only exactly, case included.
        var resigning = new HashSet<string>(resigned.Select(m => m.Machine), StringComparer.Ordinal);
        // Keeps the reading's order and lists a machine once, even when it is both opened and
        // resigned.
        var passing = reading.Machines.Where(m => opening.Contains(m.Machine) || resigning.Contains(m.Machine)).ToList();
        var gaveUp = passing.Select(m => facts.Servers.GetValueOrDefault(m.Machine) is { GivenUp: true } given
            ? new VaultServerNeed(m.Machine, given.Reason) : null).OfType<VaultServerNeed>().ToList();

        // Servers removed on this PC are not trusted from here; their row says why,
        // the others show what they gave up on.
        var marked = reading.Machines.Where(m => m.CanBeTrusted && facts.Removed.Contains(m.Machine))
            .Select(m => m.Machine).ToHashSet(StringComparer.Ordinal);
        // One row per machine, in the reading's order, and none for a machine with nothing to say.
        // A removed mark wins over a gave-up reason.
        var servers = reading.Machines
            .Select(m => marked.Contains(m.Machine) ? new VaultServerNeed(m.Machine, RemovedHere)
                : gaveUp.FirstOrDefault(g => g.Machine == m.Machine))
            .OfType<VaultServerNeed>().ToList();

        // A passing server is trusted now when it has no record or its record is due. A server
        // that is only resigning and gave up is also retried an hour after its last try. An
        // opening one that gave up waits until its record is due.
        var holding = passing
            .Select(m => facts.Servers.GetValueOrDefault(m.Machine)
                         is not { } was || was.IsDue(facts.Now)
                         || resigning.Contains(m.Machine) && !opening.Contains(m.Machine)
                            && was.GivenUp && facts.Now - was.Last >= RetryEvery
                ? m.Machine : null)
            .OfType<string>().ToList();

        // Recovery comes first while the central vault has none and none was confirmed
        // this run; one that gave up stands as the need while the plan goes on.
        VaultNeed? change = null;
        if (central.Recovery == null && facts.ConfirmedRecovery == null)
        {
            // A given-up recovery does not stop the plan. A due recovery, or none tried yet, ends
            // the plan with the Recover step and the server rows.
            if (facts.Recovery is { GivenUp: true } given)
                change = new VaultNeed.Retry(VaultStep.Recover, given.Reason);
            else if (facts.Recovery?.IsDue(facts.Now) ?? true)
                return new(VaultStep.Recover, null, servers);
        }
        // A central vault whose program lags the hub's release is updated next.
        if (facts.UpdateKnown && reading.ProgramBehind)
        {
            // An update that gave up is tried again after an hour; until then its
            // refusal stands as the need unless recovery's does.
            if (facts.Update is { GivenUp: true } given)
            {
                var refusal = new VaultNeed.Retry(VaultStep.Update, CentralBehind(given.Reason));
                // After an hour the update is taken again, but a recovery refusal already set
                // stays the need shown.
                if (facts.Now - given.Last >= RetryEvery) return new(VaultStep.Update, change ?? refusal, servers);
                change ??= refusal;
            }
            else if (facts.Update?.IsDue(facts.Now) ?? true)
                return new(VaultStep.Update, change, servers);
        }
        // The Nothing step may still carry a need and server rows, so the screen can show why
        // nothing runs.
        return new(holding.Count == 0 ? VaultStep.Nothing : new VaultStep.Trust(holding), change, servers);
    }

    /// <summary>
    /// Compares the rows by content, so a null Servers equals an empty list.
    /// </summary>
    public bool Equals(VaultPlan? other) =>
        other is not null
        && object.Equals(Step, other.Step)
        && object.Equals(Vault, other.Vault)
        && ServerRows.SequenceEqual(other.ServerRows);

    /// <summary>
    /// Only the row count is hashed: equal sequences have equal counts, so this agrees with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Step, Vault, ServerRows.Count);
}

/// <summary>What the next step of the pin trust is, judged from the channel's reading.</summary>
public abstract record VaultStep
{
    public static readonly VaultStep Nothing = new Named("nothing");
    public static readonly VaultStep Install = new Named("install");
    public static readonly VaultStep Recover = new Named("recover");
    /// <summary>Bringing the central vault's program up to the hub's release.</summary>
    public static readonly VaultStep Update = new Named("update");
    public static readonly VaultStep TakeOver = new Named("take_over");

    /// <summary>
    /// Equality is by name, so any Named with the same name equals these fields.
    /// </summary>
    public sealed record Named(string Name) : VaultStep;

    public sealed record Trust(IReadOnlyList<string> Machines) : VaultStep
    {
        /// <summary>
        /// Equal only with the same machines in the same order, and that order follows the reading.
        /// </summary>
        public bool Equals(Trust? other) => other is not null && Machines.SequenceEqual(other.Machines);

        public override int GetHashCode() => Machines.Count;
    }
}

/// <summary>A step and the words it carries, told apart where they need to be.</summary>
public abstract record VaultNeed
{
    /// <summary>A step that gave up, with the reason it gave; it waits before the same
    /// step is taken again.</summary>
    public sealed record Retry(VaultStep Step, string Reason) : VaultNeed;

    /// <summary>A vault to set up or take over, with the words why, if any.</summary>
    public sealed record SetUp(string? Reason) : VaultNeed;
}
