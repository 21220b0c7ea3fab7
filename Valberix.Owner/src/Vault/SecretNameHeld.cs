/*
 * Classifies how a proposed secret title clashes with catalog entries, ignoring the entry keyed by
 * but. API keys compare only with API keys and yield Key for one match or Twice for several, while
 * other kinds yield Second on any clash.
 */
namespace Valberix.Owner.Vault;

public abstract record SecretNameHeld
{
    public static SecretNameHeld Of(string title, SecretKind kind, IReadOnlyDictionary<string, CatalogEntry> catalog, string? but = null)
    {
        if (kind == SecretKind.ApiKey)
        {
            var alike = catalog
                .Where(e => e.Value.IsApiKey && e.Value.Name == title && e.Key != but)
                .OrderBy(e => e.Key, StringComparer.Ordinal)
                .ToList();
            return alike.Count == 0 ? new None() : alike.Count == 1 ? new Key(alike[0].Key, alike[0].Value) : new Twice();
        }

        // Here entries of any kind count, API keys included.
        return catalog.Any(e => e.Value.Name == title && e.Key != but) ? new Second() : new None();
    }

    public sealed record None : SecretNameHeld;

    public sealed record Key(string Reference, CatalogEntry Entry) : SecretNameHeld;

    public sealed record Twice : SecretNameHeld;

    public sealed record Second : SecretNameHeld;
}
