namespace Valberix.Owner.Agents;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>The firm's recorded answer to <c>team-lines</c> (docs/38#10.3).</summary>
///
/// <remarks>The receipt may only restate what its own body requested (docs/28#4.2).</remarks>
public sealed record TeamLinesReceipt(
    bool Ok,
    string RequestId,
    string Revision,
    string Sha256,
    IReadOnlyList<ReportingChange> Changed,
    IReadOnlyList<string>? UpdatesRequested = null,
    string? Client = null,
    bool? Replayed = null
) {
    /// <summary>True when the receipt proves exactly this request's reporting lines.</summary>
    /// <remarks>A receipt may not repeat an agent, and every change it states must be one the
    /// body requested.</remarks>
    public bool Matches(TeamLinesInput input)
    {
        // A bad digest, a bad revision or an invalid input refuses the receipt before any change
        // is compared. An empty Changed then passes both checks below as a no-op.
        if (!Ok || !AgentPatterns.IsSha(Sha256) || !AgentPatterns.IsRevision(Revision) || !input.IsValid)
            return false;
        // A receipt may not state one agent's transition twice.
        if (Changed.Select(c => c.Agent).Distinct(StringComparer.Ordinal).Count() != Changed.Count) return false;
        // Every changed transition must also be one the body requested.
        return Changed.All(change => input.Lines.Any(l =>
            l.Agent == change.Agent && l.Role == change.After.Role && l.ReportsTo == change.After.ReportsTo));
    }

    /// <summary>Compares the lists by content.</summary>
    public bool Equals(TeamLinesReceipt? other) =>
        other is not null && Ok == other.Ok && RequestId == other.RequestId && Revision == other.Revision
        && Sha256 == other.Sha256 && Client == other.Client && Replayed == other.Replayed
        && AgentPatterns.SequenceEquals(Changed, other.Changed)
        && AgentPatterns.SequenceEquals(UpdatesRequested, other.UpdatesRequested);

    /// <summary>
    /// The lists are hashed by content so that receipts equal under Equals also hash equal. The
    /// default record hash would use the list references.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Ok, RequestId, Revision, Sha256, Client, Replayed,
            AgentPatterns.SequenceHash(Changed), AgentPatterns.SequenceHash(UpdatesRequested));
}

/// <summary>The firm's recorded answer to <c>team-settings</c>.</summary>
///
/// <remarks>The receipt must be matched against its own command's inputs before settings
/// write.</remarks>
public sealed partial record TeamSettingsReceipt(
    bool Ok,
    string RequestId,
    string Agent,
    string Revision,
    string Sha256,
    IReadOnlyList<AgentSettingChange> Changed,
    IReadOnlyList<string>? UpdatesRequested = null,
    bool? SettingsPending = null,
    // The runtime check's proof carried by an activation answer.
    Valberix.Owner.Reads.ActivationCheck? Activation = null,
    // The agent's open task ids.
    IReadOnlyList<long>? OpenTasks = null,
    string? Client = null,
    bool? Replayed = null
)
{
    /// <summary>Distinct changed field families — a receipt may not repeat one family.</summary>
    private bool DistinctFields =>
        Changed.Select(c => c.Field).Distinct(StringComparer.Ordinal).Count() == Changed.Count;

    /// <summary>What every settings receipt must hold: ok, this agent, a hash and revision of their
    /// shapes, and no field family twice.</summary>
    private bool HasCommonSettingsFields(string agent) =>
        Ok && Agent == agent && AgentPatterns.IsSha(Sha256) && AgentPatterns.IsRevision(Revision) && DistinctFields;

    /// <summary>True when the receipt proves exactly this request's settings, including a no-op.</summary>
    /// <remarks>A settings request that changes nothing is idempotent and must still produce a
    /// verifiable receipt; every changed field must carry the requested value.</remarks>
    public bool MatchesSettings(string agent, AgentSettingsInput input)
    {
        if (!HasCommonSettingsFields(agent) || Activation is not null || !input.IsValid) return false;
        // Field names compare ordinally, so "Model" does not match the "model" entry.
        var expected = new Dictionary<string, AgentSettingValue>(StringComparer.Ordinal)
        {
            ["model"] = input.Model is { } model
                ? new AgentSettingValue.Text(model) : AgentSettingValue.None.Instance,
            ["effort"] = input.Effort is { } effort
                ? new AgentSettingValue.Text(effort) : AgentSettingValue.None.Instance,
            ["can"] = new AgentSettingValue.List(input.Normalized.Can),
        };
        // Screen is expected only when the body set it; otherwise any screen change in the receipt
        // has no entry and is refused.
        if (input.Screen is { } screen) expected["screen"] = new AgentSettingValue.Screen(screen);
        // An empty Changed passes as a no-op. An absent model or effort expects None, so a receipt
        // that sets a model the body left out is refused. Any field without an expected entry
        // fails.
        return Changed.All(c => expected.TryGetValue(c.Field, out var want) && want.Equals(c.After));
    }

    /// <summary>True when the receipt proves exactly this identity request, including a no-op.</summary>
    public bool MatchesIdentity(string agent, AgentIdentityInput input)
    {
        // A receipt that repeats a field family is refused before any values are compared.
        if (!Ok || Agent != agent || !AgentPatterns.IsSha(Sha256) || !AgentPatterns.IsRevision(Revision)
            || Activation is not null || !DistinctFields) return false;
        // Values are compared against the normalized input, so the receipt must carry the
        // normalized forms rather than the raw ones.
        var normalized = input.Normalized;
        var expected = new Dictionary<string, AgentSettingValue>(StringComparer.Ordinal)
        {
            ["title"] = normalized.Title is { } title
                ? new AgentSettingValue.Text(title) : AgentSettingValue.None.Instance,
            ["expertise"] = new AgentSettingValue.List(normalized.Expertise),
            ["account"] = normalized.Account is { } account
                ? new AgentSettingValue.Text(account) : AgentSettingValue.None.Instance,
        };
        return Changed.All(c => expected.TryGetValue(c.Field, out var want) && want.Equals(c.After));
    }

    /// <summary>True when the receipt proves exactly this activation request, including a no-op.</summary>
    /// <remarks>A real activation change must carry the runtime check's own proof (<c>check</c>
    /// and <c>checked_at</c>), so the owner can re-prove the substrate (docs/35#5.3). Any other
    /// answer carries no check.</remarks>
    public bool MatchesActivation(string agent, bool active)
    {
        if (!HasCommonSettingsFields(agent)) return false;
        var want = new AgentSettingValue.Flag(active);
        // Every change must be the active field carrying the requested flag; an empty Changed
        // passes this step.
        if (!Changed.All(c => c.Field == "active" && c.After.Equals(want))) return false;
        // A real enabling change, meaning active is true and Changed is non-empty, must carry a
        // check with a positive Check and a finite, positive CheckedAt. NaN and infinity fail
        // IsFinite. A deactivation or a no-op falls through and must carry no check at all.
        if (active && Changed.Count > 0)
            return Activation is { Check: > 0 } check && double.IsFinite(check.CheckedAt)
                && check.CheckedAt > 0;
        return Activation is null;
    }

    /// <summary>True when the receipt proves exactly this vault-access request, including a no-op.</summary>
    public bool MatchesVault(string agent, VaultAccess access)
    {
        // Vault answers never carry an activation check.
        if (!HasCommonSettingsFields(agent) || Activation is not null) return false;
        // The vault level is compared as its word text, not as the enum value.
        var want = new AgentSettingValue.Text(VaultAccessWords.Word(access));
        return Changed.All(c => c.Field == "vault" && c.After.Equals(want));
    }

    /// <summary>True when the receipt proves a <c>vault_create</c> change to exactly this value
    /// for this firm's agent (docs/41): at most one changed field and no activation.</summary>
    /// <remarks>A no-op (same value) is idempotent and yields a receipt with empty
    /// <c>changed</c>.</remarks>
    public bool MatchesVaultCreate(string agent, bool allow)
    {
        // With DistinctFields and only vault_create allowed, Changed holds at most one entry. An
        // empty Changed is the idempotent no-op.
        if (!Ok || Agent != agent || !AgentPatterns.IsSha(Sha256) || Activation is not null
            || !DistinctFields) return false;
        var want = new AgentSettingValue.Flag(allow);
        return Changed.All(c => c.Field == "vault_create" && c.After.Equals(want));
    }

    /// <summary>True when the receipt proves exactly this runtime request (docs/56 §3.2).</summary>
    /// <remarks>The runtime switch may reset the model, effort and account in the same answer as
    /// its <c>runtime</c> change, so any of those three may accompany the runtime change with
    /// no value; any other field is refused. A receipt that changed something must name this
    /// runtime; one that changed nothing must have had no updates requested.</remarks>
    public bool MatchesRuntime(string agent, string runtime)
    {
        if (!HasCommonSettingsFields(agent) || Activation is not null) return false;
        // An answer that changed nothing proves this runtime request only when no updates were
        // requested either.
        if (Changed.Count == 0) return (UpdatesRequested?.Count ?? 0) == 0;
        var want = new AgentSettingValue.Text(runtime);
        // At least one runtime change with exactly this value is required, so a receipt that only
        // clears the model, effort or account is refused. Those companions must be cleared to
        // None: a model reset to some value fails.
        return Changed.Any(c => c.Field == "runtime" && c.After.Equals(want))
            && Changed.All(c => (c.Field == "runtime" && c.After.Equals(want)) ||
                ((c.Field is "model" or "effort" or "account")
                    && c.After.Equals(AgentSettingValue.None.Instance)));
    }

    /// <summary>Compares the lists by content.</summary>
    public bool Equals(TeamSettingsReceipt? other) =>
        other is not null && Ok == other.Ok && RequestId == other.RequestId && Agent == other.Agent
        && Revision == other.Revision && Sha256 == other.Sha256 && SettingsPending == other.SettingsPending
        && object.Equals(Activation, other.Activation) && Client == other.Client && Replayed == other.Replayed
        && AgentPatterns.SequenceEquals(Changed, other.Changed)
        && AgentPatterns.SequenceEquals(UpdatesRequested, other.UpdatesRequested)
        && AgentPatterns.SequenceEquals(OpenTasks, other.OpenTasks);

    /// <summary>
    /// There are twelve members here, more than the eight that HashCode.Combine accepts, so the
    /// hash is built incrementally. Every member that Equals compares is added.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Ok);
        hash.Add(RequestId);
        hash.Add(Agent);
        hash.Add(Revision);
        hash.Add(Sha256);
        hash.Add(SettingsPending);
        hash.Add(Activation);
        hash.Add(Client);
        hash.Add(Replayed);
        hash.Add(AgentPatterns.SequenceHash(Changed));
        hash.Add(AgentPatterns.SequenceHash(UpdatesRequested));
        hash.Add(AgentPatterns.SequenceHash(OpenTasks));
        return hash.ToHashCode();
    }
}

/// <summary>A recorded Owner approval of one trigger check's own exact facts.</summary>
public sealed record TriggerCheckApproval(long Prompt, string Approver);

/// <summary>A trigger check's own exact clears-when condition, proven when asserted.</summary>
public sealed record TriggerCheckCondition(string Op, double Value);
