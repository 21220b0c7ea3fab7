using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

// A JSON value in a hub command which must survive unchanged in both directions,
// nulls included.
public readonly record struct HubWireField<T>(HubWirePresence Presence, T Value);

// Reads and writes a field through the wire context's type info; a JSON null is
// kept as its own presence.
internal abstract class HubWireFieldConverter<T> : JsonConverter<HubWireField<T>>
{
    /// <summary>
    /// Type info comes from the wire context, not the passed options, so T must be registered in
    /// HubWireJsonContext.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> Info =>
        (System.Text.Json.Serialization.Metadata.JsonTypeInfo<T>)HubWireJsonContext.Default.GetTypeInfo(typeof(T));

    /// <summary>
    /// Read and Write see nulls themselves, so a JSON null becomes the Null presence.
    /// </summary>
    public override bool HandleNull => true;

    public override HubWireField<T> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null
            ? new(HubWirePresence.Null, default!)
            : new(HubWirePresence.Value, JsonSerializer.Deserialize(ref reader, Info)!);

    public override void Write(Utf8JsonWriter writer, HubWireField<T> value, JsonSerializerOptions options)
    {
        // Any presence other than Value is written as JSON null, whatever Value holds.
        if (value.Presence == HubWirePresence.Value)
            JsonSerializer.Serialize(writer, value.Value!, Info);
        else
            writer.WriteNullValue();
    }
}

// A text which reads back null is read as the empty text.
internal sealed class HubWireTextOrNull : JsonConverter<string>
{
    public override bool HandleNull => true;

    /// <summary>
    /// A null is written as JSON null but reads back as "", so this text does not round-trip null.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null ? "" : reader.GetString();

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}
