using System;
using System.Linq;

namespace Valberix.Owner.Vault;

// The AI providers' own sign-in hosts, each with its subdomains: a
// secret's address on one of them is refused. The hosts where the
// providers issue their API keys are excused.
public static class ProviderSites
{
    internal static readonly string[] Sites =
    [
        "claude.ai", "claude.com", "chatgpt.com", "auth.openai.com", "x.ai",
    ];

    // The sites where the providers' API keys are issued.
    internal static readonly string[] KeySites =
        ["platform.claude.com", "api.x.ai"];

    /// <summary>
    /// Whether a host lies in a provider's own sign-in table: the exact
    /// host or one of its subdomains, case insensitive, a trailing dot
    /// read away — minus the <see cref="KeySites"/> hosts.
    /// </summary>
    public static bool Contains(string host)
    {
        // "Claude.AI." is read as "claude.ai".
        string name = host.ToLowerInvariant().TrimEnd('.');
        // KeySites wins, so "api.x.ai" and its subdomains pass although they lie under "x.ai". The
        // leading dot keeps "notclaude.ai" from matching.
        return !KeySites.Any(site => name == site || name.EndsWith("." + site, StringComparison.Ordinal))
            && Sites.Any(site => name == site || name.EndsWith("." + site, StringComparison.Ordinal));
    }
}
