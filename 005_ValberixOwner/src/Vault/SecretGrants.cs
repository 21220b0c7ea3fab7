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
