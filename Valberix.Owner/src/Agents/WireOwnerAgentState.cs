/*
 * Turns one agent's JSON state from the hub into an OwnerAgentState. Required parts are checked
 * strictly: a null capability entry or any non-finite timestamp throws, so the whole read fails.
 * Optional parts are kept as raw JSON and decoded loosely. A malformed optional part becomes
 * absent instead of failing the read. A bad usage reading also carries a message for display.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Valberix.Core;
using Valberix.Owner.Vault;

namespace Valberix.Owner.Agents;

internal sealed record WireOwnerAgentState(
    string Name,
    string Role,
    string Runtime,
    IReadOnlyList<string> Can,
    string? Title = null,
    [property: JsonPropertyName("spelling")] JsonElement? RawSpelling = null,
    bool? Active = null,
    bool? DirectChat = null,
    bool? LocalModel = null,
    string? ReportsTo = null,
    double? LastSeen = null,
    double? AliveTs = null,
    double? ClientSeen = null,
    string? Alive = null,
    string? Client = null,
    RuntimeLimit? Limit = null,
    bool? SignedIn = null,
    bool? ChatReady = null,
    bool? Placed = null,
    double? TurnEndedAfter = null,
    bool? ChatUndelivered = null,
    [property: JsonPropertyName("model_account")] JsonElement? RawModelAccount = null,
    [property: JsonPropertyName("account_problem")] JsonElement? RawAccountProblem = null,
    [property: JsonPropertyName("kpis")] JsonElement? RawKpis = null,
    [property: JsonPropertyName("usage")] JsonElement? RawUsage = null)
{
    /// <summary>
    /// The read argument is used only to label the exceptions thrown here, so the caller can tell
    /// which response was bad.
    /// </summary>
    public OwnerAgentState ToAgentState(string read)
    {
        // The null check is needed because deserialization can leave Can or its entries null even
        // though the types say otherwise.
        if (Can is null || Can.Any(item => item is null))
        {
            throw HubException.InvalidResponse(read, "an agent's capabilities list contains a null entry");
        }
        // Non-finite timestamps are rejected as an invalid response rather than rendered.
        if (!FiniteOptional(LastSeen) || !FiniteOptional(AliveTs) || !FiniteOptional(ClientSeen)
            || !FiniteOptional(TurnEndedAfter))
        {
            throw HubException.InvalidResponse(read, "an agent timestamp is not finite");
        }
        // Limit is optional, but when it is present both Since and Until must be finite, as with
        // the other timestamps.
        if (Limit is not null && (!double.IsFinite(Limit.Since) || !double.IsFinite(Limit.Until)))
        {
            throw HubException.InvalidResponse(read, "an agent's usage limit timestamp is not finite");
        }
        // Surrounding whitespace is trimmed from the title. A title that is empty after trimming,
        // such as "  ", is treated as having no title.
        string? title = null;
        if (Title is not null)
        {
            string trimmedTitle = FoundationText.Trim(Title);
            if (trimmedTitle.Length > 0)
            {
                title = trimmedTitle;
            }
        }
        // Spelling is used only when it is a JSON string. A number, object or null gives no
        // spelling.
        var spelling = RawSpelling is { ValueKind: JsonValueKind.String } spellingElement
            ? spellingElement.GetString()
            : null;
        AgentModelAccount? account = TryDecode(RawModelAccount, UsageJson.Default.AgentModelAccount);
        AccountProblem? problem = TryDecode(RawAccountProblem, UsageJson.Default.AccountProblem);
        // kpis is used only when it is a non-negative whole number; anything else is absent.
        long? timesCompleted = RawKpis is { ValueKind: JsonValueKind.Number } kpis
            && kpis.TryGetInt64(out var completed) && completed >= 0
            ? completed
            : null;
        AgentUsage? usage = null;
        string? usageProblem = null;
        // A missing, null or undefined usage means there is no reading and no problem. A reading
        // that is present but fails to parse, decodes to null or is not IsValid leaves usage null
        // and sets the problem message.
        if (RawUsage is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } raw)
        {
            try
            {
                AgentUsage? decodedUsage = JsonSerializer.Deserialize<WireAgentUsage>(raw, UsageJson.Default.WireAgentUsage)?.ToAgentUsage();
                if (decodedUsage is null || !decodedUsage.IsValid)
                {
                    usageProblem = "The usage reading is invalid. Waiting for a new reading.";
                }
                else
                {
                    usage = decodedUsage;
                }
            }
            catch (JsonException)
            {
                usageProblem = "The usage reading is invalid. Waiting for a new reading.";
            }
        }
        // When Placed is absent it defaults to true. The other flags stay null so the caller can
        // tell "unknown" apart from false.
        return new OwnerAgentState(
            Name,
            Role,
            Runtime,
            Can,
            title,
            spelling,
            Active,
            DirectChat,
            LocalModel,
            ReportsTo,
            LastSeen,
            AliveTs,
            ClientSeen,
            Alive,
            Client,
            usage,
            Limit,
            usageProblem,
            SignedIn,
            ChatReady,
            Placed ?? true,
            TurnEndedAfter,
            ChatUndelivered,
            account,
            problem,
            timesCompleted);
    }

    private static bool FiniteOptional(double? value) => value is null || double.IsFinite(value.Value);

    /// <summary>
    /// Returns null for absent, JSON null or undefined input, and for input that throws
    /// JsonException. Exceptions of any other type still propagate.
    /// </summary>
    private static T? TryDecode<T>(JsonElement? raw, JsonTypeInfo<T> type) where T : class
    {
        if (raw is not { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } json)
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize(json, type);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
