namespace Valberix.Owner.Agents;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// One agent's usage: its token work, account limits, screen use and, in <c>Previous</c>, the committed
/// total of an earlier runtime this build cannot read itself.
/// </summary>
public sealed record AgentUsage(TokenUsage? Tokens = null, AccountLimits? Limits = null,
    ScreenUsage? Screen = null, PreviousUsage? Previous = null)
{
    /// <summary>
    /// Absent parts count as valid; Previous is not checked here.
    /// </summary>
    [JsonIgnore] public bool IsValid =>
        (Tokens?.IsValid ?? true) && (Limits?.IsValid ?? true) && (Screen?.IsValid ?? true);

    /// <summary>
    /// Workspace and Codex work added together, with the earlier runtime's total when there is one, or null
    /// when there is nothing. One present part passes through untouched; a sum names its sources.
    /// </summary>
    [JsonIgnore] public TokenUsage? CombinedTokens
    {
        get
        {
            var work = new List<TokenUsage>(2);
            if (Tokens is not null) work.Add(Tokens);
            var codex = Screen?.Tokens;
            if (codex is not null) work.Add(codex);
            // Work holds only this runtime's sources; parts adds the earlier total for the sums.
            var parts = new List<TokenUsage>(work.Count + 1);
            parts.AddRange(work);
            if (Previous?.Tokens is { } earlier) parts.Add(earlier);
            if (parts.Count == 0) return null;
            // A single part is returned as is, source included.
            if (parts.Count == 1) return parts[0];
            var merged = work.Count == 0 ? parts : work;
            // Label, collection time and error come from this runtime's work, not the earlier
            // total. E.g. Tokens plus Previous gives "<Tokens source>, with the earlier runtime's
            // total".
            var source = work.Count > 1 ? "Workspace sessions and Codex screen events" : merged[0].Source;
            var composition = Previous?.Tokens is null ? source : source + ", with the earlier runtime's total";
            long i = 0, o = 0, r = 0, w = 0, t = 0, s = 0; double? since = null, last = null;
            foreach (var part in parts)
            {
                // Overflow throws instead of wrapping. Input 100 + Codex 50 + earlier 1000 gives
                // 1150.
                i = checked(i + part.Input); o = checked(o + part.Output); r = checked(r + part.CacheRead);
                w = checked(w + part.CacheWrite); t = checked(t + part.Total); s = checked(s + part.Sessions);
                // Since keeps the earliest and LastActivity the latest finite value; both stay
                // null if none is finite.
                if (part.Since is { } partSince && double.IsFinite(partSince))
                    since = since is { } kept ? Math.Min(kept, partSince) : partSince;
                if (part.LastActivity is { } partLast && double.IsFinite(partLast))
                    last = last is { } kept ? Math.Max(kept, partLast) : partLast;
            }
            // The earliest CollectedAt is kept, so the sum claims no fresher data than its stalest
            // source; the first error found, Tokens before Codex, is kept.
            var collected = merged[0].CollectedAt;
            string? err = null;
            foreach (var part in merged)
            {
                if (part.CollectedAt < collected) collected = part.CollectedAt;
                err ??= part.Error;
            }
            return new TokenUsage(i, o, r, w, t, s, collected, composition, "Work recorded by Valberix", since, last, err);
        }
    }
}
/// <summary>
/// Valid only with a non-empty runtime name, a valid Until and, when present, valid tokens.
/// </summary>
public sealed record PreviousUsage(string Runtime, double Until, TokenUsage? Tokens = null)
{
    [JsonIgnore] public bool IsValid =>
        !string.IsNullOrEmpty(Runtime) && (Tokens?.IsValid ?? true) && UsageTime.IsValid(Until);
}
