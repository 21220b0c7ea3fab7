/*
 * Models an agent setting value as a closed set of nested record cases and maps each case to one
 * JSON shape: null, boolean, string, string array, or an object with model and effort. The
 * attribute makes System.Text.Json use the converter wherever the base type appears. Read picks
 * the case from the JSON value kind, and Write emits the matching shape, so a value written out
 * can be read back.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

[JsonConverter(typeof(AgentSettingValueConverter))]
public abstract record AgentSettingValue
{
    /// <summary>
    /// The private constructor lets only the nested records derive from this type, so the
    /// converter's switches cover every case.
    /// </summary>
    private AgentSettingValue() { }

    public sealed record None() : AgentSettingValue
    {
        /// <summary>
        /// Read returns this shared instance for JSON null.
        /// </summary>
        public static None Instance { get; } = new();
    }

    public sealed record Flag(bool Value) : AgentSettingValue;
    public sealed record Text(string Value) : AgentSettingValue;

    public sealed record List(IReadOnlyList<string> Values) : AgentSettingValue
    {
        /// <summary>
        /// Replaces the generated equality, which would compare list references, so two List values
        /// built from separate list instances are compared through the AgentPatterns helpers;
        /// GetHashCode below is kept paired with it.
        /// </summary>
        public bool Equals(List? other) =>
            other is not null && AgentPatterns.SequenceEquals(Values, other.Values);

        public override int GetHashCode() => AgentPatterns.SequenceHash(Values);
    }

    public sealed record Screen(ScreenSettingsInput Value) : AgentSettingValue;
}

internal sealed class AgentSettingValueConverter : JsonConverter<AgentSettingValue>
{
    /// <summary>
    /// Makes the serializer call Read for JSON null as well, so null becomes None.Instance instead
    /// of a null reference.
    /// </summary>
    public override bool HandleNull => true;

    public override AgentSettingValue Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Parses the whole current value and advances the reader past it; the document is disposed
        // on return, after the strings have been copied out.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // Numbers, and any kind not listed, throw.
        return root.ValueKind switch
        {
            JsonValueKind.Null => AgentSettingValue.None.Instance,
            JsonValueKind.True => new AgentSettingValue.Flag(true),
            JsonValueKind.False => new AgentSettingValue.Flag(false),
            JsonValueKind.String => new AgentSettingValue.Text(root.GetString()!),
            JsonValueKind.Object => ReadScreen(root),
            JsonValueKind.Array => ReadList(root),
            _ => throw new JsonException("unsupported agent setting change value")
        };
    }

    private static AgentSettingValue.Screen ReadScreen(JsonElement root)
    {
        // Both keys must be present, though either may be null, and other properties are ignored;
        // for example {'model':'m','effort':null} yields a Screen with Model 'm' and Effort null.
        if (!root.TryGetProperty("model", out var model) || !root.TryGetProperty("effort", out var effort))
        {
            throw new JsonException("screen value requires model and effort");
        }

        return new AgentSettingValue.Screen(new ScreenSettingsInput(
            ReadNullableString(model),
            ReadNullableString(effort)));
    }

    private static AgentSettingValue.List ReadList(JsonElement root)
    {
        var values = new List<string>();
        foreach (var item in root.EnumerateArray())
        {
            // Any non-string item, null included, rejects the whole array; an empty array yields
            // an empty List.
            if (item.ValueKind != JsonValueKind.String)
            {
                throw new JsonException("list setting item must be string");
            }

            values.Add(item.GetString()!);
        }

        return new AgentSettingValue.List(values);
    }

    internal static string? ReadNullableString(JsonElement element) =>
        element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Null => null,
            _ => throw new JsonException("screen field must be string or null")
        };

    public override void Write(
        Utf8JsonWriter writer,
        AgentSettingValue value,
        JsonSerializerOptions options)
    {
        switch (value)
        {
            case AgentSettingValue.None:
                writer.WriteNullValue();
                break;
            case AgentSettingValue.Flag flag:
                writer.WriteBooleanValue(flag.Value);
                break;
            case AgentSettingValue.Text text:
                writer.WriteStringValue(text.Value);
                break;
            case AgentSettingValue.List list:
                writer.WriteStartArray();
                foreach (var item in list.Values)
                {
                    writer.WriteStringValue(item);
                }

                writer.WriteEndArray();
                break;
            case AgentSettingValue.Screen screen:
                writer.WriteStartObject();
                // Both keys are always written, with explicit nulls, because ReadScreen rejects an
                // object that is missing either key.
                if (screen.Value.Model is null)
                {
                    writer.WriteNull("model");
                }
                else
                {
                    writer.WriteString("model", screen.Value.Model);
                }

                if (screen.Value.Effort is null)
                {
                    writer.WriteNull("effort");
                }
                else
                {
                    writer.WriteString("effort", screen.Value.Effort);
                }

                writer.WriteEndObject();
                break;
            default:
                throw new JsonException("unknown AgentSettingValue");
        }
    }
}
