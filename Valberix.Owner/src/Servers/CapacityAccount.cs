namespace Valberix.Owner.Servers;

/// <summary>One reported read of one forwarding server's limits.</summary>
public sealed record CapacitySample(string Agent, string Route, bool Stale, double? ReadAt = null, string? Error = null);

/// <summary>One local account: its routes, its windows, its samples and the identity it claims.</summary>
public sealed record CapacityAccount(
    string Group,
    IReadOnlyList<string> Labels,
    IReadOnlyList<CapacityRouteRef> Routes,
    IReadOnlyList<CapacityWindow> Windows,
    IReadOnlyList<CapacitySample> Samples,
    string State,
    string? Provider = null,
    string? Label = null,
    string? Plan = null,
    double? ReadAt = null,
    bool? Stale = null,
    string? Error = null,
    string? Mismatch = null,
    string? Reason = null,
    double? Until = null,
    double? RetryAt = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("emails")] IReadOnlyList<string>? RawEmails = null)
{
    /// <summary>False for an account whose Group starts with "unknown:".</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsIdentified => !Group.StartsWith("unknown:", StringComparison.Ordinal);

    /// <summary>Verified emails: a claim that does not parse to an address contributes nothing.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> Emails => RawEmails is null
        ? []
        : RawEmails
            .Select(CapacityReport.ReportedEmail)
            .Where(e => e is not null)
            .Select(e => e!)
            .ToList();

    /// <summary>The allowance state at <paramref name="time"/>.</summary>
    public AllowanceState Allowance(double time, double staleAfter)
    {
        switch (State)
        {
            // limited is the one state that reads `Until`
            case "limited":
                // An Until equal to time counts as passed, so the account awaits a reading rather
                // than staying used up.
                if (Until is double u)
                    return u <= time ? new AllowanceState.AwaitingReading() : new AllowanceState.UsedUp(u);
                // Only a limited account without Until leaves the switch and reaches the checks
                // below.
                break;
            // a window whose reset has already passed sends the account back to awaiting a reading
            case "available" when ReadAt is double r:
                // A reading stamped up to 60 seconds ahead still counts; a null Stale counts as
                // fresh. With r = 1000 and staleAfter = 300, times 940 to 1300 qualify.
                if (Stale != true && Error is null && time - r <= staleAfter
                    && time >= r - 60
                    && Windows.All(w => !w.ResetIsPast(time)))
                    return new AllowanceState.Available();
                return new AllowanceState.AwaitingReading();
            // This must follow the guarded case: available without ReadAt is unknown, not
            // awaiting.
            case "available":
                return new AllowanceState.Unknown();
            default:
                // Any other State, including unrecognised or differently cased text, is judged
                // only by whether a reading exists.
                return ReadAt is null ? new AllowanceState.Unknown() : new AllowanceState.AwaitingReading();
        }
        // limited without `Until`: a retry time not yet passed keeps the account used up
        if (RetryAt is double rt)
            return rt <= time ? new AllowanceState.AwaitingReading() : new AllowanceState.UsedUp(rt);
        // limited without `Until` or retry time: a fresh reading keeps the account used up
        if (ReadAt is double ra && Stale != true && (time - ra) <= staleAfter
            && time >= ra - 60)
            return new AllowanceState.UsedUp(null);
        return new AllowanceState.AwaitingReading();
    }
}
