/*
 * Describes the models and effort levels a runtime reports, and checks requested agent or screen
 * settings against them. RuntimeModels answers the questions in a chain: Supports needs IsCurrent,
 * Offers and Efforts, and Effort reuses Efforts when a model changes. The records override
 * equality so their lists compare through AgentPatterns.SequenceEquals and hash through
 * SequenceHash. Screen settings are read and written as JSON objects whose model and effort keys
 * must both be present.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

public sealed record ReportedModel(double At, string? Model = null, string? Effort = null);

public sealed record RuntimeModelOption(
    string Model,
    string DisplayName,
    bool Default,
    IReadOnlyList<string> Efforts,
    string? DefaultEffort = null)
{
    public bool Equals(RuntimeModelOption? other) =>
        other is not null
        && Model == other.Model
        && DisplayName == other.DisplayName
        && Default == other.Default
        && DefaultEffort == other.DefaultEffort
        && AgentPatterns.SequenceEquals(Efforts, other.Efforts);

    public override int GetHashCode() =>
        HashCode.Combine(Model, DisplayName, Default, DefaultEffort, AgentPatterns.SequenceHash(Efforts));
}

public sealed record RuntimeModels(
    string Runtime,
    bool Ok,
    double ReadAt,
    string Source,
    bool OtherNames,
    IReadOnlyList<RuntimeModelOption> Options,
    string? Error = null)
{
    /// <summary>
    /// Current means a successful read, a finite ReadAt, and a time from 5 before ReadAt up to
    /// 86400 after it; with ReadAt 1000, time 990 gives -10 and fails, while time 1003 gives -3 and
    /// passes.
    /// </summary>
    public bool IsCurrent(double time) =>
        Ok && double.IsFinite(ReadAt)
        && time - ReadAt is >= -5d and <= 86400d;
    public bool IsFor(string? runtime) => Ok && runtime is not null && Runtime == runtime;
    /// <summary>
    /// With OtherNames set, a claude runtime also accepts any name that starts with "claude-", even
    /// one not listed.
    /// </summary>
    public bool Offers(string model) => Options.Any(o => o.Model == model)
        || OtherNames && Runtime == "claude" && model.StartsWith("claude-", StringComparison.Ordinal);
    public IReadOnlyList<string> Efforts(string? model)
    {
        // A null model means the option marked Default.
        var option = model is null ? Options.FirstOrDefault(o => o.Default) : Options.FirstOrDefault(o => o.Model == model);
        // If no option matched, the first option's efforts are used only when OtherNames is set;
        // otherwise the list is empty.
        return (option?.Efforts) ?? (OtherNames ? Options.FirstOrDefault()?.Efforts ?? [] : []);
    }
    /// <summary>
    /// Input with no model and no effort passes even when the read failed or is stale; with either
    /// set, the read must be current, the model offered, and the effort in that model's list, or in
    /// the default model's list when no model is given.
    /// </summary>
    public bool Supports(AgentSettingsInput input, double time) =>
        input.IsValid
        && (input.Model is null && input.Effort is null
            || IsCurrent(time)
            && (input.Model is null || Offers(input.Model))
            && (input.Effort is null || Efforts(input.Model).Contains(input.Effort)));
    /// <summary>
    /// Only the codex runtime takes screen settings.
    /// </summary>
    public bool SupportsScreen(ScreenSettingsInput input, double time) =>
        Runtime == "codex" && Supports(new(input.Model, input.Effort, [], null), time);
    /// <summary>
    /// Keeps the current effort after a switch to model with only if that model lists it; otherwise
    /// it returns null.
    /// </summary>
    public string? Effort(string? current, string with) =>
        current is not null && Efforts(with).Contains(current) ? current : null;

    public bool Equals(RuntimeModels? other) =>
        other is not null
        && Runtime == other.Runtime
        && Ok == other.Ok
        && ReadAt.Equals(other.ReadAt)
        && Source == other.Source
        && OtherNames == other.OtherNames
        && Error == other.Error
        && AgentPatterns.SequenceEquals(Options, other.Options);

    public override int GetHashCode() =>
        HashCode.Combine(Runtime, Ok, ReadAt, Source, OtherNames, Error, AgentPatterns.SequenceHash(Options));
}

[JsonConverter(typeof(ScreenSettingsInputConverter))]
public sealed record ScreenSettingsInput(string? Model = null, string? Effort = null)
{
    [JsonIgnore]
    public bool IsValid => new AgentSettingsInput(Model, Effort, [], null).IsValid;
}

internal sealed class ScreenSettingsInputConverter : JsonConverter<ScreenSettingsInput>
{
    public override ScreenSettingsInput Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        using var document = System.Text.Json.JsonDocument.ParseValue(ref reader);
        if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new System.Text.Json.JsonException("Screen settings must be an object.");
        // Both keys must exist even when null, so an object without them is rejected despite the
        // record's null defaults.
        if (!document.RootElement.TryGetProperty("model", out var model)
            || !document.RootElement.TryGetProperty("effort", out var effort))
            throw new System.Text.Json.JsonException("Screen settings require model and effort.");
        return new(String(model, "model"), String(effort, "effort"));
    }
    public override void Write(System.Text.Json.Utf8JsonWriter writer, ScreenSettingsInput value, System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Null values are written as explicit nulls, so Read accepts the output again.
        if (value.Model is null) writer.WriteNull("model"); else writer.WriteString("model", value.Model);
        if (value.Effort is null) writer.WriteNull("effort"); else writer.WriteString("effort", value.Effort);
        writer.WriteEndObject();
    }
    internal static string? String(System.Text.Json.JsonElement el, string key) => el.ValueKind switch
    {
        System.Text.Json.JsonValueKind.String => el.GetString(),
        System.Text.Json.JsonValueKind.Null => null,
        _ => throw new System.Text.Json.JsonException($"Screen {key} must be a string or null.")
    };
}
