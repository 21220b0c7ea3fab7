/*
 * Confirms an owner's request to turn an agent on or off by checking the private receipt against
 * the requested agent and state. Matches checks the identity fields and hash shapes first, then
 * every changed row. It requires an activation check exactly when a turn-on actually changed
 * something.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Valberix.Owner.Reads;

/// Owner consent to change whether an agent runs.
public sealed record ActivationAsk(string BaseSha256, bool Active);

/// A private answer, not a replicated public row. Changed rows name the observable
/// activation change.
public sealed partial record ActivationReceipt(bool Ok, string RequestId, string? Agent = null, string? Sha256 = null,
    string? Revision = null, JsonElement? Changed = null, IReadOnlyList<string>? UpdatesRequested = null,
    bool? SettingsPending = null, ActivationCheck? Activation = null)
{
    /// <summary>
    /// Whole-string anchors: exactly 40 lowercase hex characters, with no trailing newline.
    /// </summary>
    [GeneratedRegex("\\A[a-f0-9]{40}\\z", RegexOptions.CultureInvariant)] private static partial Regex RevisionShape();
    [GeneratedRegex("\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant)] private static partial Regex ShaShape();

    internal bool Matches(string agent, bool active)
    {
        // A null UpdatesRequested fails because the null-conditional yields null, not true; an
        // empty list passes.
        if (!Ok || Agent != agent || Sha256 is null || !ShaShape().IsMatch(Sha256)
            || Revision is null || !RevisionShape().IsMatch(Revision)
            || SettingsPending is null || UpdatesRequested?.All(u => u == agent) != true
            || Changed is not { ValueKind: JsonValueKind.Array } changed) return false;
        var rows = 0;
        foreach (var row in changed.EnumerateArray())
        {
            rows += 1;
            // Every row must name field "active" with a JSON boolean "after" equal to the
            // requested state.
            if (row.ValueKind != JsonValueKind.Object
                || !row.TryGetProperty("field", out var field) || field.ValueKind != JsonValueKind.String
                || field.GetString() != "active" || !row.TryGetProperty("after", out var flag)
                || flag.ValueKind != (active ? JsonValueKind.True : JsonValueKind.False)) return false;
        }
        // Turning on with one changed row needs Check above zero and a finite positive CheckedAt;
        // otherwise Activation must be absent.
        if (active && rows > 0)
            return Activation is { Check: > 0 } check && double.IsFinite(check.CheckedAt) && check.CheckedAt > 0;
        return Activation is null;
    }
}

/// Positive activation only: the checked version and the instant it was checked at.
public sealed record ActivationCheck(long Check, double CheckedAt);
