using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Valberix.Core;

namespace Valberix.Owner.Vault;

/// <summary>
/// How far a consumer may hold a login entry's value: <c>use</c> or
/// <c>read</c>.
/// </summary>
public enum SecretGrant
{
    /// <summary>
    /// Use comes first, so default(SecretGrant) is Use.
    /// </summary>
    Use,
    Read,
}

public static class SecretGrants
{
    /// <summary>The wire spelling: the catalog entry's own grant text.</summary>
    public static string Word(this SecretGrant grant) => grant switch
    {
        SecretGrant.Read => "read",
        _ => "use",
    };

    /// <summary>
    /// Matching is exact and case sensitive: "Read" gives null.
    /// </summary>
    public static SecretGrant? Of(string word) => word switch
    {
        "use" => SecretGrant.Use,
        "read" => SecretGrant.Read,
        _ => null,
    };
}

/// <summary>
/// One catalog line. The central vault's catalog is plaintext metadata: the
/// title, the kind, the variable name, the grants. Nothing here is a
/// secret value, and nothing here decides admission.
/// </summary>
/// <param name="Kind"><c>api_key</c> for a named API key, another kind, or null (no metadata).</param>
/// <param name="Env">The variable name a session reads an API key under.</param>
/// <param name="Grants">The names allowed to use the entry, with their grants.</param>
/// <param name="Note">Why this one does not resolve right now, or null.</param>
/// <param name="HasStore">Whether the central vault holds the sealed copy;
/// false means the entry is machine-local.</param>
public sealed record CatalogEntry(
    string Title,
    string Kind = null,
    string Env = null,
    IReadOnlyDictionary<string, string> Grants = null,
    string Note = null,
    bool HasStore = false)
{
    /// <summary>Whether the entry is a named API key.</summary>
    public bool IsApiKey => Kind == "api_key";

    /// <summary>The entry's name: an API key's variable name, else the title.</summary>
    public string Name
    {
        get
        {
            if (!IsApiKey)
            {
                return Title;
            }
            // An API key entry with no Env falls back to its title.
            return Env ?? Title;
        }
    }

    /// <summary>The catalog of a team answer: one entry per login reference under "logins", or null
    /// when the answer has no catalog. An entry that is no object, has no title, or holds a field of
    /// the wrong kind is a format error.</summary>
    public static Dictionary<string, CatalogEntry> Read(JsonElement answer)
    {
        if (Lossy.Field(answer, "logins") is not { ValueKind: JsonValueKind.Object } logins) return null;
        var catalog = new Dictionary<string, CatalogEntry>(StringComparer.Ordinal);
        foreach (var login in logins.EnumerateObject())
        {
            if (!VaultIds.IsReference(login.Name)) continue;
            var value = login.Value;
            if (value.ValueKind != JsonValueKind.Object) throw new FormatException("an entry is not an object");
            var title = Text(value, "title") ?? throw new FormatException("an entry has no title");
            Dictionary<string, string> grants = null;
            if (Lossy.Field(value, "grants") is { } given)
            {
                if (given.ValueKind != JsonValueKind.Object) throw new FormatException("an entry's grants are not an object");
                grants = new(StringComparer.Ordinal);
                foreach (var grant in given.EnumerateObject())
                    grants[grant.Name] = grant.Value.ValueKind == JsonValueKind.String ? grant.Value.GetString()
                        : throw new FormatException("an entry's grant is not a text");
            }
            catalog[login.Name] = new CatalogEntry(title, Text(value, "kind"), Text(value, "env"), grants,
                Text(value, "note"), Lossy.True(value, "store"));
        }
        return catalog;
    }

    /// <summary>A metadata field's text, or null when it is absent; any other
    /// value is a format error.</summary>
    private static string Text(JsonElement value, string name)
    {
        if (Lossy.Field(value, name) is not { } field)
        {
            return null;
        }
        // A field of any kind but String throws rather than being read as absent.
        return field.ValueKind == JsonValueKind.String
            ? field.GetString()
            : throw new FormatException($"an entry's {name} is not a text");
    }

}
