/*
 * Works out which model and reasoning effort a session gets on each runtime, and reads and writes
 * the settings JSON that carries per-runtime default facts and model option lists. Read builds a
 * DefaultModelsPage from the db, runtime_facts and models properties. Write emits that same shape.
 * Session, Entry and Efforts all take one runtime's option list. When no model is named, they fall
 * back to the single option marked Default.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

public sealed record SettingsReceipt(
    bool Ok,
    string RequestId,
    string Client,
    IReadOnlyList<string> Changed,
    bool? Replayed = null,
    string? Revision = null,
    string? Sha256 = null);

public static class DefaultModels
{
    public const string Feature = "default_models";
    public const string SettingsFeature = "settings";
    public const string AutomaticChoice = "Automatic";

    /// <summary>
    /// Sort key for runtimes: claude first, codex second, and every other name ties at 2.
    /// </summary>
    public static int Order(string runtime) => runtime switch
    {
        "claude" => 0,
        "codex" => 1,
        _ => 2,
    };

    /// <summary>
    /// Turns a level into a label: "xhigh" has a fixed label, and other levels get an upper-cased
    /// first character, so "medium" becomes "Medium". The empty arm must stay ahead of the default
    /// arm, which would throw indexing level[0].
    /// </summary>
    public static string ReasoningName(string level) => level switch
    {
        "xhigh" => "Extra high",
        "" => "",
        _ => char.ToUpperInvariant(level[0]) + level[1..],
    };

    /// <summary>
    /// A named model is matched by ordinal equality, skipping null entries, and gives null when
    /// nothing matches. With no model, the pinned option is used only if exactly one option is
    /// marked Default; zero or several give null.
    /// </summary>
    internal static DefaultModelOption? Entry(IReadOnlyList<DefaultModelOption> options, string? model)
    {
        if (model is not null) return options.FirstOrDefault(o => o is not null && o.Model == model);
        var pinned = options.Where(o => o is not null && o.Default).ToList();
        return pinned.Count == 1 ? pinned[0] : null;
    }

    public static ModelDefaultSetting Session(ModelDefaultSetting chosen, string? model, string? effort, ProviderModelList? machine, string runtime, bool takes)
    {
        var outModel = model; var outEffort = effort;
        if (machine is null || !machine.IsFor(runtime)) return new(outModel, outEffort);
        var sent = takes ? chosen : null;
        if (model is null && sent?.Model is { } wanted && machine.Offers(wanted)) outModel = wanted;
        var efforts = Efforts(machine.Options, outModel);
        // Runs only when no model was passed; a caller's explicit model keeps its explicit effort.
        // If outModel is still null, Entry checks the single pinned option.
        if (model is null && effort is { } chosen_tier && Entry(machine.Options, outModel) is { } e
            && !e.Efforts.Contains(chosen_tier, StringComparer.Ordinal)) outEffort = null;
        // Comes after the drop above, so a rejected effort can be replaced by the chosen one if
        // the resolved model lists it.
        if (outEffort is null && sent?.Effort is { } sent_effort && efforts.Contains(sent_effort, StringComparer.Ordinal))
            outEffort = sent_effort;
        return new(outModel, outEffort);
    }

    /// The union when nothing is pinned, so a bare chip still teaches every
    /// legal value.
    public static IReadOnlyList<string> Efforts(IReadOnlyList<DefaultModelOption> options, string? model)
    {
        // A named model with no match skips the pinned fallback and goes straight to the union.
        if (model is not null && options.FirstOrDefault(o => o is not null && o.Model == model) is { } match)
        {
            return match.Efforts;
        }

        var pinned = options.Where(o => o is not null && o.Default).ToList();
        if (model is null && pinned.Count == 1) return pinned[0].Efforts;
        // Keeps first-seen order and drops nulls and ordinal duplicates: [low, high] and [high,
        // xhigh] give [low, high, xhigh].
        var union = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var option in options)
            if (option?.Efforts is { } efforts)
                foreach (var level in efforts)
                    if (level is not null && seen.Add(level)) union.Add(level);
        return union;
    }
}

internal sealed class DefaultModelsPageJsonConverter : JsonConverter<DefaultModelsPage>
{
    /// <summary>
    /// Throws JsonException only for a non-object or a missing or non-string db. Malformed
    /// runtime_facts entries or models are dropped rather than thrown.
    /// </summary>
    public override DefaultModelsPage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("settings response must be a JSON object");
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (!root.TryGetProperty("db", out var dbElement) || dbElement.ValueKind != JsonValueKind.String || dbElement.GetString() is not { } db)
            throw new JsonException("settings response requires string db");

        // One inspectable fact per runtime, keyed by the runtime name itself.
        var defaults = new Dictionary<string, ModelDefaultSetting>(StringComparer.Ordinal);
        // A runtime is skipped if any level down to default_model.value is not an object, or if
        // model or effort has a non-string kind. Missing or null fields become null.
        if (root.TryGetProperty("runtime_facts", out var facts) && facts.ValueKind == JsonValueKind.Object)
            foreach (var runtime in facts.EnumerateObject())
            {
                if (runtime.Value.ValueKind != JsonValueKind.Object) continue;
                if (!runtime.Value.TryGetProperty("default_model", out var cell) || cell.ValueKind != JsonValueKind.Object) continue;
                if (!cell.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.Object) continue;
                if (!TryOptionalString(value, "model", out var model) || !TryOptionalString(value, "effort", out var effort)) continue;
                var fact = new ModelDefaultSetting(model, effort);
                if (!fact.IsEmpty) defaults[runtime.Name] = fact;
            }

        // {runtime: [option]}, all or nothing.
        var models = new Dictionary<string, IReadOnlyList<DefaultModelOption>>(StringComparer.Ordinal);
        // One non-array runtime or one bad option discards every runtime's list, leaving models
        // empty. Results go into parsed first, so a partial map is never returned.
        if (root.TryGetProperty("models", out var modelsElement) && modelsElement.ValueKind == JsonValueKind.Object)
        {
            var parsed = new Dictionary<string, IReadOnlyList<DefaultModelOption>>(StringComparer.Ordinal);
            var valid = true;
            foreach (var runtime in modelsElement.EnumerateObject())
            {
                if (runtime.Value.ValueKind != JsonValueKind.Array) { valid = false; break; }
                var runtimeOptions = new List<DefaultModelOption>();
                foreach (var item in runtime.Value.EnumerateArray())
                {
                    if (!TryReadOption(item, out var option)) { valid = false; break; }
                    runtimeOptions.Add(option);
                }
                if (!valid) break;
                parsed[runtime.Name] = runtimeOptions;
            }
            if (valid) models = parsed;
        }
        return new DefaultModelsPage(db, defaults, models);
    }

    /// <summary>
    /// Null model and effort are written as JSON nulls, and a null default_effort is omitted; Read
    /// maps both back to null.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DefaultModelsPage value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("db", value.Db);
        writer.WritePropertyName("runtime_facts");
        writer.WriteStartObject();
        foreach (var (runtime, fact) in value.Defaults)
        {
            writer.WritePropertyName(runtime);
            writer.WriteStartObject();
            writer.WritePropertyName("default_model");
            writer.WriteStartObject();
            writer.WritePropertyName("value");
            writer.WriteStartObject();
            if (fact.Model is not null) writer.WriteString("model", fact.Model); else writer.WriteNull("model");
            if (fact.Effort is not null) writer.WriteString("effort", fact.Effort); else writer.WriteNull("effort");
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
        writer.WritePropertyName("models");
        writer.WriteStartObject();
        foreach (var (runtime, runtimeOptions) in value.Models)
        {
            writer.WritePropertyName(runtime);
            writer.WriteStartArray();
            foreach (var option in runtimeOptions)
            {
                writer.WriteStartObject();
                writer.WriteString("model", option.Model);
                writer.WriteString("display_name", option.DisplayName);
                writer.WriteBoolean("default", option.Default);
                writer.WritePropertyName("efforts");
                writer.WriteStartArray();
                foreach (var level in option.Efforts) writer.WriteStringValue(level);
                writer.WriteEndArray();
                if (option.DefaultEffort is not null) writer.WriteString("default_effort", option.DefaultEffort);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// True with null for a missing or JSON null property, true with the text for a string, false
    /// for any other kind.
    /// </summary>
    private static bool TryOptionalString(JsonElement obj, string name, out string? value)
    {
        value = null;
        if (!obj.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null) return true;
        if (element.ValueKind != JsonValueKind.String) return false;
        value = element.GetString();
        return true;
    }

    /// <summary>
    /// Needs an object with string model and display_name, a boolean default, and an efforts array
    /// of strings. A single non-string level fails the whole option.
    /// </summary>
    private static bool TryReadOption(JsonElement item, [NotNullWhen(true)] out DefaultModelOption? option)
    {
        option = null;
        if (item.ValueKind != JsonValueKind.Object) return false;
        if (!item.TryGetProperty("model", out var model) || model.ValueKind != JsonValueKind.String || model.GetString() is not { } m) return false;
        if (!item.TryGetProperty("display_name", out var display) || display.ValueKind != JsonValueKind.String || display.GetString() is not { } d) return false;
        if (!item.TryGetProperty("default", out var flag) || flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        if (!item.TryGetProperty("efforts", out var efforts) || efforts.ValueKind != JsonValueKind.Array) return false;
        var levels = new List<string>();
        foreach (var level in efforts.EnumerateArray())
        {
            if (level.ValueKind != JsonValueKind.String || level.GetString() is not { } text) return false;
            levels.Add(text);
        }
        if (!TryOptionalString(item, "default_effort", out var defaultEffort)) return false;
        option = new DefaultModelOption(m, d, flag.GetBoolean(), levels, defaultEffort);
        return true;
    }
}
