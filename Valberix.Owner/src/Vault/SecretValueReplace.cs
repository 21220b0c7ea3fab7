/*
 * Supports replacing the value of a catalogued API key by deciding whether replacement applies,
 * building the secret bytes and collecting the open needs that one answer settles.
 */
using System.Text.RegularExpressions;
using Valberix.Core;

namespace Valberix.Owner.Vault;

public static partial class SecretValueReplace
{
    public static (ReplacePlan, CatalogEntry?) Plan(
        string reference,
        string variable,
        IReadOnlyDictionary<string, CatalogEntry> catalog,
        bool canReplace)
    {
        // Gone covers a missing reference, an entry that is not an API key, or one bound to a
        // different variable. Only Replace returns the entry.
        if (!catalog.TryGetValue(reference, out var entry) || !entry.IsApiKey || entry.Env != variable)
        {
            return (ReplacePlan.Gone, null);
        }

        if (entry.HasStore)
        {
            return (ReplacePlan.InStore, null);
        }

        return canReplace ? (ReplacePlan.Replace, entry) : (ReplacePlan.NotYet, null);
    }

    public static bool Offered(CatalogEntry entry) =>
        entry.IsApiKey
        && !entry.HasStore
        && entry.Env is { } variable
        && !GitHubAppKey().IsMatch(variable)
        && !variable.StartsWith("DOOR_APP_", StringComparison.Ordinal);

    public static string FormAddress(SecretRequest asked) => asked.Replaces is not null ? "" : asked.Site ?? "";

    public static byte[] Value(LoginSecret login)
    {
        // Only these five fields reach the value, and any other state on login is left out.
        var claim = new LoginSecret { Kind = login.Kind, Username = login.Username, Password = login.Password, Totp = login.Totp, Env = login.Env };
        return claim.Value();
    }

    public static IReadOnlyList<long> Answers(long? own, string? reference, IReadOnlyList<OwnerNeed> needs)
    {
        var ids = new List<long>();
        if (own is { } id) ids.Add(id);
        // Other open API-key requests replacing the same reference are answered too. The own id is
        // listed first and is not repeated.
        if (reference is not null)
            ids.AddRange(needs.Where(n =>
                n.IsOpen && n.AsksForSecret && n.Id != own
                && SecretRequest.Of(n) is { Kind: SecretKind.ApiKey } request
                && request.Replaces == reference).Select(n => n.Id));
        return ids;
    }

    /// <summary>
    /// The whole name must match, so GITHUB_APP_DEPLOY_KEY is excluded but
    /// GITHUB_APP_DEPLOY_KEY_OLD is not.
    /// </summary>
    [GeneratedRegex(@"\AGITHUB_APP_[A-Z0-9_]{1,45}_KEY\z", RegexOptions.CultureInvariant)]
    private static partial Regex GitHubAppKey();
}
