using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

/// <summary>
/// One account entry, the shape every consumer shares: <c>provider</c>,
/// optional <c>title</c>, and the locator set an entry speaks in —
/// <c>kind</c>, <c>secret</c>, <c>address</c>, <c>model</c> — each optional,
/// its key absent when unnamed. A provider or title of the wrong JSON type
/// refuses the entry; a locator of the wrong type reads as unset.
/// </summary>
[JsonConverter(typeof(TeamAccountConverter))]
public sealed record TeamAccount(
    string Provider,
    string Title = "",
    string? Kind = null,
    string? Secret = null,
    string? Address = null,
    string? Model = null)
{
    /// <summary>Reads one account entry; null when it is not an object with a string provider.</summary>
    internal static TeamAccount? Read(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object) return null;
        // A missing provider, or one that is not a string, refuses the whole entry.
        if (!entry.TryGetProperty("provider", out var provider) ||
            provider.ValueKind != JsonValueKind.String) return null;

        var title = "";
        // An explicit null title reads like a missing one and keeps the empty default.
        if (entry.TryGetProperty("title", out var titleElement) && titleElement.ValueKind != JsonValueKind.Null)
        {
            // A non-string title refuses the entry, while a mistyped locator only reads as unset.
            if (titleElement.ValueKind != JsonValueKind.String) return null;
            title = titleElement.GetString()!;
        }

        // A null, missing or non-string locator all read as null, with no error.
        string? Locator(string name) =>
            entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        return new TeamAccount(provider.GetString()!, title,
            Locator("kind"),
            Locator("secret"),
            Locator("address"),
            Locator("model"));
    }
}

/// <summary>
/// The account entry's wire shape: <c>title</c> is optional when it reads
/// (missing or null keeps the empty default), the locator keys appear only
/// when set, and provider and title are always written.
/// </summary>
internal sealed class TeamAccountConverter : JsonConverter<TeamAccount>
{
    public override TeamAccount Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, leaving the reader past it as the converter must.
        using var doc = JsonDocument.ParseValue(ref reader);
        // A refused entry fails the whole deserialization rather than yielding a null element.
        return TeamAccount.Read(doc.RootElement) ??
               throw new JsonException("account entry requires a string provider");
    }

    public override void Write(Utf8JsonWriter writer, TeamAccount value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("provider", value.Provider);
        // Title is written even when empty, so it reads back as "".
        writer.WriteString("title", value.Title);
        // An empty-string locator is still written and reads back as "", not null.
        if (value.Kind is not null) writer.WriteString("kind", value.Kind);
        if (value.Secret is not null) writer.WriteString("secret", value.Secret);
        if (value.Address is not null) writer.WriteString("address", value.Address);
        if (value.Model is not null) writer.WriteString("model", value.Model);
        writer.WriteEndObject();
    }
}
