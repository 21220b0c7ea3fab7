using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Servers;

/// <summary>
/// The fleet screen's requests against a running hub: reads of health and capacity, and the
/// writes for servers, the fleet shape and machines. Every answer is checked against the
/// request before it is returned.
/// </summary>
public static class ServersClient
{
    #region limits

    /// <summary>How much of GET /ui/health one answer may carry.</summary>
    public const int HealthLimit = 1024 * 1024;

    /// <summary>How much of GET /ui/capacity one answer may carry.</summary>
    public const int CapacityLimit = 2 * 1024 * 1024;

    #endregion

    #region creation

    /// <summary>The screen's requests against a running hub.</summary>
    public static IServersCalls On(OwnerStore store) => new StoreCalls(store);

    #endregion

    #region the calls

    public const string ShapeFeature = "fleet_shape";

    public const string MachinesFeature = "machines";

    /// <summary>The health rendering of the generation the hub is read at; throws while no
    /// generation is read yet.</summary>
    public static Task<OwnerAnswer<FleetHealth>> HealthAsync(IServersCalls calls,
        CancellationToken cancel = default)
    {
        // Database is null until the store has read a fleet.
        var db = calls.Database ?? throw new InvalidOperationException(
            "no generation of the hub is read yet");
        return HealthAsync(calls, db, cancel);
    }

    /// <summary>The health rendering of the given generation; an answer that does not fit the
    /// generation is refused.</summary>
    public static async Task<OwnerAnswer<FleetHealth>> HealthAsync(IServersCalls calls, string db,
        CancellationToken cancel = default)
    {
        // This overload is also reached directly, and the overload without a generation only
        // catches null, so an empty generation is refused here.
        if (string.IsNullOrEmpty(db))
        {
            throw new ArgumentException("the generation must not be empty", nameof(db));
        }

        var answer = await calls
            .GetAsync("ui/health", ServersJson.Default.FleetHealth, HealthLimit, cancel)
            .ConfigureAwait(false);
        // Only a decoded answer is checked against the generation; an answer that carries no value
        // is returned as it came.
        if (answer.Value is { } health && health.Problem(db) is { } problem)
        {
            throw HubException.InvalidResponse("GET /ui/health", problem);
        }

        return answer;
    }

    /// <summary>The CPU and memory rendering of the generation the hub is read at; throws while
    /// no generation is read yet.</summary>
    public static Task<OwnerAnswer<CapacityReport>> CapacityAsync(IServersCalls calls,
        CancellationToken cancel = default)
    {
        var db = calls.Database ?? throw new InvalidOperationException(
            "no generation of the hub is read yet");
        return CapacityAsync(calls, db, cancel);
    }

    /// <summary>The CPU and memory rendering of the given generation; an answer that does not fit
    /// the generation is refused.</summary>
    public static async Task<OwnerAnswer<CapacityReport>> CapacityAsync(IServersCalls calls,
        string db, CancellationToken cancel = default)
    {
        if (string.IsNullOrEmpty(db))
        {
            throw new ArgumentException("the generation must not be empty", nameof(db));
        }

        var answer = await calls
            .GetAsync("ui/capacity", ServersJson.Default.CapacityReport, CapacityLimit, cancel)
            .ConfigureAwait(false);
        // Only a decoded report is checked against the generation; an answer that carries no value
        // is returned as it came.
        if (answer.Value is { } report && report.Problem(db) is { } problem)
        {
            throw HubException.InvalidResponse("GET /ui/capacity", problem);
        }

        return answer;
    }

    /// <summary>Removes one installed server; the answer must be the removal of this very
    /// request.</summary>
    public static async Task<OwnerAnswer<ServerRemoveReceipt>> RemoveServerAsync(IServersCalls calls,
        string server, string sha256, Guid? requestId = default,
        CancellationToken cancel = default)
    {
        // A server outside the fleet, or a shape that is not a SHA-256, is not sent.
        if (server is null || !ServerNames.IsMachine(server) || !IsSha256(sha256))
        {
            throw new ArgumentException("the server or the base SHA-256 is of no valid shape");
        }

        // The same id goes out with the post and must come back in the receipt, so a caller-given
        // id ties a repeated send to one request.
        var id = requestId ?? Guid.NewGuid();
        // The name is joined into the path only after it passed the fleet-name check above.
        var route = "ui/servers/" + server + "/remove";
        var answer = await calls.PostAsync(route, new RemoveServerAsk(sha256),
                ServersJson.Default.RemoveServerAsk, ServersJson.Default.ServerRemoveReceipt,
                id, cancel)
            .ConfigureAwait(false);
        // Ok alone does not confirm; the receipt must also report the removal, name the very
        // server asked for by exact ordinal match, and echo this request's id.
        if (answer.Value is { } receipt &&
            (!receipt.Ok || !receipt.Removed || receipt.Server != server || !Same(receipt.RequestId, id)))
        {
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the removal of this request");
        }

        return answer;
    }

    /// <summary>Keeps the fleet shape at <paramref name="step"/> — one, two or each; the answer
    /// must name this request and this step.</summary>
    public static async Task<OwnerAnswer<FleetShapeReceipt>> KeepShapeAsync(IServersCalls calls,
        string sha256, string step, Guid? requestId = default, CancellationToken cancel = default)
    {
        // The step is matched case-sensitively against the three literal words, so "One" is
        // refused.
        if (!IsSha256(sha256) || step is not ("one" or "two" or "each"))
        {
            throw new ArgumentException("the base SHA-256 or the shape step is of no valid shape");
        }

        var id = requestId ?? Guid.NewGuid();
        var answer = await calls.PostAsync("ui/servers/shape", new KeepShapeAsk(sha256, step),
                ServersJson.Default.KeepShapeAsk, ServersJson.Default.FleetShapeReceipt,
                id, cancel)
            .ConfigureAwait(false);
        if (answer.Value is { } receipt &&
            (!receipt.Ok || !Same(receipt.RequestId, id) || receipt.Step != step))
        {
            throw HubException.InvalidResponse("POST /ui/servers/shape",
                "the answer is not the shape of this request");
        }

        return answer;
    }

    /// <summary>Asks one named machine to update. Only an answer naming this request and this
    /// machine, a current or requested state and a revision of 40 hex digits confirms.</summary>
    public static async Task<OwnerAnswer<MachineUpdateReceipt>> UpdateMachineAsync(
        IServersCalls calls, string agent, Guid? requestId = default,
        CancellationToken cancel = default)
    {
        if (!IsAgentName(agent))
        {
            throw new ArgumentException("the agent is of no valid shape", nameof(agent));
        }

        var id = requestId ?? Guid.NewGuid();
        // The agent is joined into the path only after IsAgentName, which admits no slash or dot,
        // so it stays one path segment.
        var route = "ui/machines/" + agent + "/update";
        var answer = await calls
            .PostAsync(route, new MachineCommandAsk(agent, ""),
                ServersJson.Default.MachineCommandAsk, ServersJson.Default.MachineUpdateReceipt,
                id, cancel)
            .ConfigureAwait(false);
        // The receipt must echo this request and this agent, be in one of the two states, and
        // carry a desired revision of exactly 40 lowercase hex digits, all at once.
        if (answer.Value is { } receipt &&
            (!receipt.Ok || !Same(receipt.RequestId, id) || receipt.Agent != agent ||
             (receipt.State is not ("current" or "requested")) ||
             !IsRevision(receipt.DesiredRevision)))
        {
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the update of this request");
        }

        return answer;
    }

    /// <summary>Asks one named machine to start its manager; the answer must name this request
    /// and this machine in the requested state.</summary>
    public static async Task<OwnerAnswer<ManagerStartReceipt>> StartManagerAsync(
        IServersCalls calls, string agent, Guid? requestId = default,
        CancellationToken cancel = default)
    {
        if (!IsAgentName(agent))
        {
            throw new ArgumentException("the agent is of no valid shape", nameof(agent));
        }

        var id = requestId ?? Guid.NewGuid();
        var route = "ui/machines/" + agent + "/manager";
        var answer = await calls.PostAsync(route, new MachineCommandAsk(agent, ""),
                ServersJson.Default.MachineCommandAsk, ServersJson.Default.ManagerStartReceipt,
                id, cancel)
            .ConfigureAwait(false);
        // Unlike an update, a manager start is confirmed only in the requested state; "current" is
        // refused here.
        if (answer.Value is { } receipt &&
            (!receipt.Ok || !Same(receipt.RequestId, id) || receipt.Agent != agent ||
             receipt.State != "requested"))
        {
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the manager start of this request");
        }

        return answer;
    }

    /// <summary>
    /// The id is compared in its hyphenated 36-character form, in any letter case; a receipt with
    /// no id, or with a braced or unhyphenated form, never matches.
    /// </summary>
    private static bool Same(string said, Guid id) =>
        string.Equals(said, id.ToString("D"), StringComparison.OrdinalIgnoreCase);

    /// <summary>An agent name is a lowercase-letter lead followed by lowercase letters, digits,
    /// underscore or hyphen, at most 64 characters in all — nothing that could reach a path.</summary>
    private static bool IsAgentName(string? name) =>
        name is { Length: > 0 and <= 64 } && name[0] is >= 'a' and <= 'z' &&
        name.AsSpan(1).IndexOfAnyExcept("abcdefghijklmnopqrstuvwxyz0123456789_-") < 0;

    /// <summary>
    /// Only lowercase hex is accepted: 64 digits, 32 bytes; an uppercase digest is refused before
    /// anything is sent.
    /// </summary>
    private static bool IsSha256(string? text) =>
        text is { Length: 64 } && text.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>
    /// Exactly 40 lowercase hex digits, 20 bytes; any other length or case is refused.
    /// </summary>
    private static bool IsRevision(string? text) =>
        text is { Length: 40 } && text.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;

    #endregion

    /// <summary>The requests over the owner store.</summary>
    private sealed class StoreCalls : IServersCalls
    {
        private readonly OwnerStore store;

        public StoreCalls(OwnerStore store) => this.store = store;

        /// <summary>
        /// Null when no fleet has been read yet; the overloads without a generation throw in that
        /// case.
        /// </summary>
        public string? Database => this.store.State.Fleet?.Db;

        public Task<OwnerAnswer<T>> GetAsync<T>(string route, JsonTypeInfo<T> type, int limit,
            CancellationToken cancel) where T : class =>
            this.store.OwnerGetAsync(route, type, null, limit, cancel);

        public Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(string route, TBody body,
            JsonTypeInfo<TBody> bodyType, JsonTypeInfo<TAnswer> answerType, Guid? requestId,
            CancellationToken cancel) where TAnswer : class =>
            this.store.OwnerPostAsync(route, body, bodyType, answerType, requestId, cancel);
    }
}

/// <summary>How one check's <see cref="MarkState"/> is said and shown.</summary>
public static class MarkStates
{
    /// <summary>
    /// The fallback arm covers MarkState values outside the named ones and shows them as not known.
    /// </summary>
    public static string Symbol(this MarkState state) => state switch
    {
        MarkState.Good => "checkmark.circle.fill",
        MarkState.Bad => "xmark.circle.fill",
        MarkState.Warn => "exclamationmark.triangle.fill",
        MarkState.Unknown => "questionmark.circle",
        MarkState.Working => "clock.arrow.circlepath",
        _ => "questionmark.circle",
    };

    public static string Words(this MarkState state) => state switch
    {
        MarkState.Good => "Fine",
        MarkState.Bad => "Not fine",
        MarkState.Warn => "Worth knowing",
        MarkState.Unknown => "Not known",
        MarkState.Working => "Finding out",
        _ => "Not known",
    };

    /// <summary>Whether the state wants the operator's eye (not fine, worth knowing).</summary>
    public static bool Attention(this MarkState state) =>
        state is MarkState.Bad or MarkState.Warn;

    /// <summary>
    /// Each flag is an exact match on State, so at most one arm can hold and the order of the arms
    /// does not matter; any other state reads as Unknown, and Working never comes from here.
    /// </summary>
    public static MarkState Of(VerifyCheck check) => check switch
    {
        { Passed: true } => MarkState.Good,
        { Warned: true } => MarkState.Warn,
        { Failed: true } => MarkState.Bad,
        _ => MarkState.Unknown,
    };
}

/// <summary>One check line as the verify command printed it: the check name, the state the
/// checker chose, what the checker saw, the fix it named, and the command it said to run.
/// <see cref="IsValid"/> says whether the fields are values the checker could have said.</summary>
public sealed partial record VerifyCheck
{
    /// <summary>The checker's own check name shape.</summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_]{0,30}\z", RegexOptions.CultureInvariant)]
    private static partial Regex CheckId();

    /// <summary>Builds one check.</summary>
    public VerifyCheck(string Check, string State, string Says, string? Fix = null,
        string? Command = null)
    {
        // The constructor stores the fields unchecked; IsValid is the only test of them.
        this.Check = Check;
        this.State = State;
        this.Says = Says;
        this.Fix = Fix;
        this.Command = Command;
    }

    public string    Check { get; init; }
    public string    State { get; init; }
    public string    Says { get; init; }
    public string?   Fix { get; init; }
    public string?   Command { get; init; }
    /// <summary>
    /// Only the exact lowercase strings count, so "OK" or "Fail" set none of the three flags.
    /// </summary>
    [JsonIgnore] public bool    Failed  => State == "fail";
    [JsonIgnore] public bool    Warned  => State == "warn";
    [JsonIgnore] public bool    Passed  => State == "ok";

    /// <summary>A check name of the checker's shape, a state of ok, warn or fail, what it saw in
    /// 1 to 300 characters, a fix of 1 to 300 characters if any, and no fix on a pass.</summary>
    [JsonIgnore]
    public bool IsValid => CheckId().IsMatch(Check) && State is "ok" or "warn" or "fail" &&
                           Says.Length is > 0 and <= 300 && (Fix is null || Fix.Length is > 0 and <= 300) &&
                           (!Passed || Fix is null);

    /// <summary>The check's name in prose.</summary>
    [JsonIgnore] public string Title => VerifyChecklist.Title(Check);

    /// <summary>
    /// Any state other than "fail" or "warn" takes the pass symbol, including a state that IsValid
    /// refuses, whereas MarkStates.Of gives Unknown for such a state.
    /// </summary>
    [JsonIgnore] public string Symbol => Failed ? "xmark.circle.fill" : Warned ? "exclamationmark.triangle.fill" : "checkmark.circle.fill";

    /// <summary>
    /// The out order matches the constructor's parameter order.
    /// </summary>
    public void Deconstruct(out string Check, out string State, out string Says, out string? Fix,
        out string? Command)
    {
        Check = this.Check;
        State = this.State;
        Says = this.Says;
        Fix = this.Fix;
        Command = this.Command;
    }
}
