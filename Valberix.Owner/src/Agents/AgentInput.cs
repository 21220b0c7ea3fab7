using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

/// <summary>
/// A team machine's worker binding: the user its workers run as.
/// </summary>
public sealed record TeamMachine(string? WorkerUser = null);

/// <summary>
/// Reads settings.json's <c>[machines]</c> map. A machine entry that is not
/// an object, or a worker_user that is neither null nor text, leaves the
/// whole map unset.
/// </summary>
internal sealed class LenientMachinesConverter : JsonConverter<IReadOnlyDictionary<string, TeamMachine>>
{
    public override IReadOnlyDictionary<string, TeamMachine>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, so the reader ends past it even when an early
        // return follows, as the converter contract needs.
        using var doc = System.Text.Json.JsonDocument.ParseValue(ref reader);
        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) { return null; }

        var values = new Dictionary<string, TeamMachine>(StringComparer.Ordinal);
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            // One bad entry discards the whole map, including the entries already read, and the
            // property reads as unset.
            if (property.Value.ValueKind != System.Text.Json.JsonValueKind.Object) { return null; }
            string? user = null;
            if (property.Value.TryGetProperty("worker_user", out var probedUser)
                && probedUser.ValueKind != System.Text.Json.JsonValueKind.Null)
            {
                if (probedUser.ValueKind != System.Text.Json.JsonValueKind.String) { return null; }
                user = probedUser.GetString();
            }
            // A name that appears twice keeps its later entry.
            values[property.Name] = new TeamMachine(user);
        }
        return values;
    }

    public override void Write(
        Utf8JsonWriter writer,
        IReadOnlyDictionary<string, TeamMachine> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (name, machine) in value)
        {
            writer.WritePropertyName(name);
            writer.WriteStartObject();
            // A missing user is written as an explicit null, which Read takes the same as an
            // absent key, so the map round-trips.
            if (machine.WorkerUser is not null) { writer.WriteString("worker_user", machine.WorkerUser); }
            else { writer.WriteNull("worker_user"); }
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }
}

/// <summary>
/// An agent's default model and effort, as read from settings.json's
/// [agents.NAME] table.
/// </summary>
public sealed record ModelDefault(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Model = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Effort = null)
{
    /// <summary>
    /// This is ignored in JSON, so it never reaches settings.json.
    /// </summary>
    [JsonIgnore] public bool IsEmpty => Model is null && Effort is null;
}

/// <summary>
/// Reads settings.json's <c>[agents.NAME]</c> tables. An entry that is not an
/// object, or a model or effort that is neither null nor text, leaves no
/// defaults at all.
/// </summary>
internal sealed class LenientDefaultModelsConverter : JsonConverter<IReadOnlyDictionary<string, ModelDefault>>
{
    public override IReadOnlyDictionary<string, ModelDefault> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using var doc = System.Text.Json.JsonDocument.ParseValue(ref reader);
        // Unlike the machines map, a bad table here gives an empty map rather than null, so
        // readers always get a dictionary.
        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) { return new Dictionary<string, ModelDefault>(StringComparer.Ordinal); }

        var values = new Dictionary<string, ModelDefault>(StringComparer.Ordinal);
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind != System.Text.Json.JsonValueKind.Object) { return new Dictionary<string, ModelDefault>(StringComparer.Ordinal); }
            string? model = null;
            if (property.Value.TryGetProperty("model", out var probedModel)
                && probedModel.ValueKind != System.Text.Json.JsonValueKind.Null)
            {
                if (probedModel.ValueKind != System.Text.Json.JsonValueKind.String) { return new Dictionary<string, ModelDefault>(StringComparer.Ordinal); }
                model = probedModel.GetString();
            }
            string? effort = null;
            if (property.Value.TryGetProperty("effort", out var probedEffort)
                && probedEffort.ValueKind != System.Text.Json.JsonValueKind.Null)
            {
                if (probedEffort.ValueKind != System.Text.Json.JsonValueKind.String) { return new Dictionary<string, ModelDefault>(StringComparer.Ordinal); }
                effort = probedEffort.GetString();
            }
            values[property.Name] = new ModelDefault(model, effort);
        }
        return values;
    }

    public override void Write(
        Utf8JsonWriter writer,
        IReadOnlyDictionary<string, ModelDefault> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (agent, chosen) in value)
        {
            writer.WritePropertyName(agent);
            writer.WriteStartObject();
            if (chosen.Model is not null) { writer.WriteString("model", chosen.Model); }
            else { writer.WriteNull("model"); }
            if (chosen.Effort is not null) { writer.WriteString("effort", chosen.Effort); }
            else { writer.WriteNull("effort"); }
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }
}

/// <summary>
/// The capability lists of one agent: on, offered, idle and staying on.
/// </summary>
[JsonConverter(typeof(AgentBoxesConverter))]
public sealed record AgentBoxes(
    IReadOnlyList<string>? On,
    IReadOnlyList<string>? Offered,
    IReadOnlyList<string>? Idle,
    IReadOnlyList<string>? StaysOn)
{
    /// <summary>
    /// An agent without boxes of its own gets <see cref="Default"/>.
    /// </summary>
    public static AgentBoxes Of(TeamLine? line)
        => line?.Boxes ?? Default;

    /// <summary>
    /// Every capability offered; none on, idle or staying on.
    /// </summary>
    public static AgentBoxes Default { get; } = new AgentBoxes(null, AgentSettingsInput.Capabilities, [], []);

    /// <summary>
    /// Records would otherwise compare list members by reference, so two identical reads would
    /// differ. GetHashCode below must stay consistent with this.
    /// </summary>
    public bool Equals(AgentBoxes? other)
        => other is not null
            && AgentPatterns.SequenceEquals(On, other.On)
            && AgentPatterns.SequenceEquals(Offered, other.Offered)
            && AgentPatterns.SequenceEquals(Idle, other.Idle)
            && AgentPatterns.SequenceEquals(StaysOn, other.StaysOn);

    public override int GetHashCode()
        => HashCode.Combine(
            AgentPatterns.SequenceHash(On),
            AgentPatterns.SequenceHash(Offered),
            AgentPatterns.SequenceHash(Idle),
            AgentPatterns.SequenceHash(StaysOn));
}

/// <summary>
/// Reads and writes an agent's capability lists. Unknown capability words are
/// dropped; a list that is missing, not an array, or holds a non-text element
/// falls back to its default.
/// </summary>
internal sealed class AgentBoxesConverter : JsonConverter<AgentBoxes>
{
    /// <summary>
    /// Ordinal: capability words must match their case exactly.
    /// </summary>
    private static readonly HashSet<string> Known = new(AgentSettingsInput.Capabilities, StringComparer.Ordinal);

    public override AgentBoxes Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = System.Text.Json.JsonDocument.ParseValue(ref reader);
        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) { return AgentBoxes.Default; }
        return new AgentBoxes(
            On: ListAt("on"),
            Offered: ListAt("offered") ?? AgentSettingsInput.Capabilities,
            Idle: ListAt("idle") ?? [],
            StaysOn: ListAt("stays_on") ?? []);

        // One list of an agent's row: its known words in file order, or unset
        // when the list is missing, not an array, or holds a non-text element.
        IReadOnlyList<string>? ListAt(string key)
        {
            if (!doc.RootElement.TryGetProperty(key, out var items) || items.ValueKind != System.Text.Json.JsonValueKind.Array)
            { return null; }
            var values = new List<string>();
            foreach (var item in items.EnumerateArray())
            {
                // A single non-text element discards the whole list, known words included, and the
                // list falls back to its default.
                if (item.ValueKind != System.Text.Json.JsonValueKind.String) { return null; }
                // A String-kind element never yields null here.
                var word = item.GetString()!;
                // Unknown words are dropped without error. An array holding only unknown words
                // reads as an empty list, not as the default.
                if (Known.Contains(word)) { values.Add(word); }
            }
            return values;
        }
    }

    public override void Write(Utf8JsonWriter writer, AgentBoxes value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // On stays unset (null) rather than empty when absent, so it is written only when set.
        // Read always fills the other three.
        if (value.On is not null) { WriteList(writer, "on", value.On); }
        WriteList(writer, "offered", value.Offered);
        WriteList(writer, "idle", value.Idle);
        WriteList(writer, "stays_on", value.StaysOn);
        writer.WriteEndObject();
    }

    private static void WriteList(Utf8JsonWriter writer, string name, IReadOnlyList<string> items)
    {
        writer.WriteStartArray(name);
        foreach (var item in items)
        {
            writer.WriteStringValue(item);
        }
        writer.WriteEndArray();
    }
}

/// <summary>
/// An agent's vault access as a word: <c>broker</c> or <c>none</c>. Unknown
/// words read as unset.
/// </summary>
public static class VaultAccessWords
{
    public const string Feature = "vault_access";

    /// <summary>
    /// Any value other than Broker, including an undefined enum value, is written as "none".
    /// </summary>
    public static string Word(this VaultAccess access) => access switch
    {
        VaultAccess.Broker => "broker",
        _ => "none",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Broker" reads as unset.
    /// </summary>
    public static VaultAccess? Of(string? raw) => raw switch
    {
        "broker" => VaultAccess.Broker,
        "none" => VaultAccess.None,
        _ => null,
    };
}

/// <summary>
/// Whether a vault grant can be given now, with the codes of what is missing.
/// </summary>
public sealed record VaultGrant(bool Ready, IReadOnlyList<string> Missing)
{
    public bool Equals(VaultGrant? other)
        => other is not null
            && Ready == other.Ready
            && AgentPatterns.SequenceEquals(Missing, other.Missing);

    public override int GetHashCode()
        => HashCode.Combine(Ready, AgentPatterns.SequenceHash(Missing));
}

/// <summary>
/// What a vault-access control can say and do for one row on one server, in
/// the words an owner sees: its status, its one action, and the reasons the
/// access cannot change.
/// </summary>
public sealed record VaultAccessControl
{
    public const string Feature = "vault_access";

    public string? Status { get; }
    public VaultAction? Action { get; }
    public IReadOnlyList<string> Reasons { get; }

    public VaultAccessControl(
        string? role,
        string? vault,
        bool offered,
        VaultGrant? grant,
        bool? callers)
    {
        // Only offered worker and lead keys take part.
        var agentKey = offered && role is "worker" or "lead";
        // Only a definite true counts. Unknown (null) and false both leave the row without Revoke
        // or Grant.
        var helper = agentKey && callers == true;
        var storeMismatch = agentKey && !helper && vault is "broker" or "none";
        (Status, Action) = vault switch
        {
            "broker" => ("Uses this server's vault.", helper ? VaultAction.Revoke : (VaultAction?)null),
            "none" => ("No credential access.", helper && grant?.Ready == true ? VaultAction.Grant : (VaultAction?)null),
            "file" => ("Uses its own vault files.", null),
            _ => ((string?)null, (VaultAction?)null),
        };

        // When an offered worker or lead key has a vault of broker or none but callers is not
        // true, one reason replaces any action: false means the server's vault lacks its update,
        // while null means there is no current answer. Otherwise reasons appear only when a Grant
        // is held back, one per missing code in grant order. A null grant gives neither the Grant
        // action nor any reasons.
        Reasons = storeMismatch
            ? [callers == false
                ? "This server's vault needs its update before this access can change here."
                : "Valberix has no current answer from this server's vault, so this access cannot change here now."]
            : helper && vault is "none" && grant?.Ready == false
                ? [.. grant.Missing.Select(Reason)]
                : [];
    }

    /// <summary>
    /// Whether the machine's current security report says its vault serves
    /// other callers. <c>null</c> when there is no machine, its status is not
    /// current, or it has not reported this.
    /// </summary>
    public static bool? BrokerCallers(MachineStatus? machine, double time)
    {
        // Each kind is checked before TryGetProperty because TryGetProperty throws on a non-object
        // element. A callers value of the string "true" reads as unknown, not as true.
        if (machine is null
            || !machine.IsCurrent(time)
            || machine.Security.ValueKind != System.Text.Json.JsonValueKind.Object
            || !machine.Security.TryGetProperty("vault", out var vault)
            || vault.ValueKind != System.Text.Json.JsonValueKind.Object
            || !vault.TryGetProperty("callers", out var callers)
            || callers.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
        { return null; }
        return callers.GetBoolean();
    }

    /// <summary>
    /// An unknown code still yields a sentence, so every missing code shows some reason.
    /// </summary>
    public static string Reason(string code) => code switch
    {
        "agent_without_key" => "This agent has no agent key yet.",
        "helper_without_broker_callers" => "Valberix on its server is not updated for a shared vault yet.",
        "no_vault_store" => "Its server has no vault store.",
        "broker_status_unknown" => "Valberix has no recent vault status from its server.",
        "vault_store_mismatch" => "The server's vault key is not the key that Valberix recorded for it.",
        "broker_without_callers" => "The server's vault cannot serve more than one agent yet.",
        _ => "Valberix cannot give vault access now.",
    };

    public bool Equals(VaultAccessControl? other)
        => other is not null
            && Status == other.Status
            && Action == other.Action
            && AgentPatterns.SequenceEquals(Reasons, other.Reasons);

    public override int GetHashCode()
        => HashCode.Combine(Status, Action, AgentPatterns.SequenceHash(Reasons));
}

sealed record AddressBook(string Path);
