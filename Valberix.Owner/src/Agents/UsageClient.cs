/*
 * Reads the hub's usage data: the owner state snapshot from ui/state and per-account cost shares
 * from ui/costs. StoreUsageCalls forwards each read to the OwnerStore. UsageClient first requires
 * a known database, then makes the call and returns GenerationChanged unchanged. Otherwise it
 * checks the decoded value against that database before returning it. Two static helpers decode
 * single usage and agent payloads on their own.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Globalization;
using Valberix.Core;
using Valberix.Owner.Servers;

namespace Valberix.Owner.Agents;

/// <summary>
/// The usage calls, made through the owner's store.
/// </summary>
public sealed class StoreUsageCalls : IUsageCalls
{
    private readonly OwnerStore _store;

    public StoreUsageCalls(OwnerStore store) => _store = store;

    /// <summary>
    /// Null while the store holds no fleet; both reads below throw InvalidOperationException in
    /// that case instead of calling.
    /// </summary>
    public string? Database => _store.State.Fleet?.Db;

    public Task<OwnerAnswer<T>> GetAsync<T>(
        string route, JsonTypeInfo<T> type,
        IReadOnlyList<(string Key, string Value)> query, int limit,
        CancellationToken cancel) where T : class
        => _store.OwnerGetAsync(route, type, query, limit, cancel);
}

public sealed class UsageClient
{
    private readonly IUsageCalls _calls;
    public UsageClient(IUsageCalls calls) => _calls = calls;
    public UsageClient(OwnerStore store) : this(new StoreUsageCalls(store)) { }

    /// <summary>
    /// The largest answers the two reads accept, in bytes.
    /// </summary>
    public const int StateLimit = 16_000_000;
    /// <summary>
    /// 4 × 1024 × 1024 = 4,194,304 bytes, the cap for the costs read.
    /// </summary>
    public const int AccountSharesLimit = 4 * 1024 * 1024;

    /// <summary>The costs rule's floor and ceiling for an instant, in Unix seconds.</summary>
    private const double MinCostsUnixTime = 60;
    /// <summary>
    /// Together with the floor, this keeps AddSeconds and the one-minute step back inside
    /// DateTimeOffset's range.
    /// </summary>
    private const double MaxCostsUnixTime = 253402300799;

    /// <summary>
    /// Reads /ui/state and checks that it is of the generation this window reads.
    /// </summary>
    public async Task<OwnerAnswer<OwnerStateSnapshot>> StateAsync(
        CancellationToken cancel = default)
    {
        // Read before the call, so the answer is checked against the database that was current
        // when it was requested.
        var database = _calls.Database
            ?? throw new InvalidOperationException("no generation of the hub is read yet");
        var answer = await _calls.GetAsync("ui/state", UsageJson.Default.WireOwnerStateSnapshot,
            [("tasks", "window"), ("rest", "window")],
            limit: StateLimit, cancel).ConfigureAwait(false);
        // A generation change carries no value, so it must return before Value is used. ToSnapshot
        // throws on a schema, database or shape mismatch.
        if (answer.IsGenerationChanged)
            return OwnerAnswer<OwnerStateSnapshot>.GenerationChanged;
        return new OwnerAnswer<OwnerStateSnapshot>(answer.Value!.ToSnapshot(database, "GET /ui/state"));
    }

    /// <summary>
    /// The report's per-account shares over the minute that ends at one instant.
    /// </summary>
    public async Task<OwnerAnswer<AccountShares>> AccountSharesAsync(
        double atUnixTime, CancellationToken cancel = default)
    {
        // NaN and infinities fail IsFinite. The floor of 60 keeps from, which is at minus 60
        // seconds, at or after the epoch.
        if (!double.IsFinite(atUnixTime)
            || atUnixTime is < MinCostsUnixTime or > MaxCostsUnixTime)
        {
            throw new ArgumentOutOfRangeException(nameof(atUnixTime),
                "atUnixTime must be a finite Unix timestamp at least 60 seconds after the epoch.");
        }

        var database = _calls.Database
            ?? throw new InvalidOperationException("no generation of the hub is read yet");
        var at = DateTimeOffset.UnixEpoch.AddSeconds(atUnixTime);
        var from = at.AddSeconds(-60);
        // Formats in UTC with a literal Z and invariant digits, dropping fractions: at 120.7 sends
        // to as second 120 and from as second 60.
        var formatted = static (DateTimeOffset value) => value.ToString(
            "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        var answer = await _calls.GetAsync("ui/costs", UsageJson.Default.AccountShares,
            [("from", formatted(from)), ("to", formatted(at))],
            limit: AccountSharesLimit, cancel).ConfigureAwait(false);
        if (answer.IsGenerationChanged)
            return OwnerAnswer<AccountShares>.GenerationChanged;
        // Any non-null problem reported against the database read before the call becomes an
        // invalid-response error. Otherwise the original answer is returned as is.
        if (answer.Value!.Problem(database) is { } problem)
            throw HubException.InvalidResponse("GET /ui/costs", problem);
        return answer;
    }

    /// <summary>
    /// A payload that is the JSON literal null throws JsonException instead of yielding a null
    /// usage.
    /// </summary>
    internal static AgentUsage DecodeUsage(string json)
        => (JsonSerializer.Deserialize<WireAgentUsage>(json, UsageJson.Default.WireAgentUsage)
            ?? throw new JsonException("usage payload was null")).ToAgentUsage();

    /// <summary>
    /// Shape errors are reported as coming from GET /ui/state.
    /// </summary>
    internal static OwnerAgentState DecodeAgent(string json)
        => (JsonSerializer.Deserialize<WireOwnerAgentState>(json, UsageJson.Default.WireOwnerAgentState)
            ?? throw new JsonException("agent payload was null")).ToAgentState("GET /ui/state");
}
