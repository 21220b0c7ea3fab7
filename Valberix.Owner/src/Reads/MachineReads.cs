using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Valberix.Owner.Reads;

/// <summary>The background update engine's own fact. The owner reads it; policy-wise it means nothing by
/// itself. <c>State</c> is one of idle, checking, downloading, staging, ready, installing, current, or
/// failed; anything else (or no fact at all) shows as "not reported". <c>Detail</c> lets the UI name the
/// thing to fix, for example Gatekeeper.</summary>
public sealed record MachineUpdate(string? State = null, string? Detail = null,
    double? RequestedAt = null, double? FinishedAt = null);

/// <summary>What the exposed device admits to running. Name and version are lenient (first that parses),
/// because the endpoint version field has mixed case and an older spelling; a runtime we do not know
/// shows as unknown rather than being invented. SignedIn tells the UI whether the runtime account behind
/// the gateway is present.</summary>
public sealed record MachineRuntime(string? Name = null, string? Version = null, bool? SignedIn = null);

/// <summary>The application-side record of one requested device check: the order, the result, or both.
/// An invalid shape (unknown id, or a pending check that already claims a result) is worthless rather
/// than something pending, because the single remembered pending check row is how the daemon decides
/// what to execute.</summary>
public sealed record MachineCheck(
    long Id, string State, double RequestedAt, double? CompletedAt = null, string? Detail = null)
{
    public bool IsPending => State == "requested";

    public bool IsValid
    {
        get
        {
            if (Id <= 0 || !double.IsFinite(RequestedAt) || RequestedAt <= 0d) return false;
            // CompletedAt may equal RequestedAt but never precede it.
            return State is "requested" or "completed" or "failed" or "offline"
                   && (IsPending
                       ? CompletedAt is null
                       : CompletedAt is { } done && double.IsFinite(done) && done >= RequestedAt);
        }
    }
}

/// <summary>What the daemon ran when a check settled. Replaced whole on every settled check, so its
/// freshness is the check that produced it; a device whose last check is not completed presents its
/// verification as absent rather than as the last one that happened.</summary>
public sealed record MachineVerification(long Check, double CheckedAt, string Revision,
    IReadOnlyList<VerificationItem> Items, bool? Holds = null)
{
    /// <summary>The activation this verdict permits: a current status with a current update and no
    /// pending settings, the named check completed, a fresh verdict, and every required item settled ok
    /// (an item that could not run is as much a hold as a failing one).</summary>
    public bool PermitsActivation(MachineStatus machine, string desiredRevision, double time)
    {
        if (!machine.IsCurrent(time) || machine.Update.State != "current") return false;
        // Anything but an explicit false denies.
        if (machine.SettingsPending != false) return false;
        // No recorded check compares null against Check and denies.
        if (machine.Check?.Id != Check || machine.Check?.State != "completed") return false;
        // `??` binds looser than `||`, so a non-null Holds decides alone. Only when Holds is null
        // does the revision have to equal the desired one or the device's own.
        if (!(Holds ?? Revision == desiredRevision || Revision == machine.Revision)) return false;
        // The verdict may be up to 5 seconds ahead of time and at most an hour old. With time
        // 10000, CheckedAt 6400 passes and 6399 does not. A NaN time falls outside the range and
        // denies.
        if (!double.IsFinite(CheckedAt) || time - CheckedAt is not (>= -5 and <= 3600)) return false;
        // An empty item list denies. An item with Required unset also denies. A non-required item
        // passes whatever its State.
        return Items.Count > 0 && Items.All(i => i.Required is { } required && (!required || i.State == "ok"));
    }
}

/// <summary>One settled item from the daemon's own monitor. Kind and Ref identify what was checked;
/// State is ok, failed, or the not-run outcome (only a required failure or not-run holds); Code (a
/// number or a string, depending on the item) and named facts (Names) carry the measurement for the UI
/// to render instead of the English Detail.</summary>
public sealed record VerificationItem(
    string Kind, string Ref, string State, string Detail,
    bool? Required = null, JsonElement? Code = null, JsonElement? Names = null)
{
    public string? CodeName => Lenient.Text(Code);

    public IReadOnlyDictionary<string, string> NameMap => Lenient.Texts(Names);
}
