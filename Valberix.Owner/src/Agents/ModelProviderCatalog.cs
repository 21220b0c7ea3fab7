using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;

namespace Valberix.Owner.Agents;

/// <summary>What the app knows about each provider of a model account.</summary>
public static partial class ModelProviderCatalog
{
    /// <summary>
    /// The same 120 is written into ModelNameChars; change both together or the regex and the
    /// length check disagree.
    /// </summary>
    private const int MaximumModelLength = 120;
    /// <summary>
    /// The whole id, counting the "-N" number added when an id is taken, never exceeds this.
    /// </summary>
    private const int MaximumAccountIdLength = 31;
    /// <summary>
    /// The whole variable name, counting any number and the "_API_KEY" ending, never exceeds this.
    /// </summary>
    private const int MaximumVariableNameLength = 60;

    /// <summary>Every provider, in the order the key box lists them.</summary>
    public static IReadOnlyList<ModelProvider> All { get; } =
    [
        ModelProvider.Gemini,
        ModelProvider.Grok,
        ModelProvider.OpenCodeGo,
        ModelProvider.OpenRouter,
        ModelProvider.OllamaCloud,
        ModelProvider.Own
    ];

    /// <summary>The providers that sell many makers' models.</summary>
    public static IReadOnlyList<ModelProvider> Sellers { get; } =
    [
        ModelProvider.OpenCodeGo,
        ModelProvider.OpenRouter,
        ModelProvider.OllamaCloud
    ];

    /// <summary>
    /// The server gets a fixed title; every key provider takes its label from ModelProviders.
    /// </summary>
    public static string Title(this ModelProvider provider) =>
        provider == ModelProvider.Own ? "Model server" : ModelProviders.Label(provider);

    /// <summary>
    /// These two words are exactly the kinds ProviderOfAccount accepts.
    /// </summary>
    public static string Kind(this ModelProvider provider) =>
        provider == ModelProvider.Own ? "server" : "key";

    /// <summary>Whether the provider is a model server rather than a pair of credentials.</summary>
    public static bool IsServer(this ModelProvider provider) => provider == ModelProvider.Own;

    /// <summary>Whether the provider is reached with a key.</summary>
    public static bool UsesKey(this ModelProvider provider) => provider != ModelProvider.Own;

    /// <summary>Whether one account sells many makers' models rather than being one maker's own.</summary>
    public static bool SellsManyMakers(this ModelProvider provider)
        => provider is ModelProvider.OpenRouter or ModelProvider.OllamaCloud or ModelProvider.OpenCodeGo;

    /// <summary>
    /// The prefix its models wear: `prefix/model`. Null for Grok, whose models are named bare.
    /// </summary>
    public static string? Prefix(this ModelProvider provider)
        => provider == ModelProvider.Grok ? null : ModelProviders.Raw(provider);

    /// <summary>The word in the variable an account's own key is read into.</summary>
    internal static string VariableStem(this ModelProvider provider) => provider switch
    {
        ModelProvider.Gemini => "GEMINI",
        ModelProvider.Grok => "GROK",
        ModelProvider.OpenCodeGo => "OPENCODE_GO",
        ModelProvider.OpenRouter => "OPENROUTER",
        ModelProvider.OllamaCloud => "OLLAMA",
        _ => "MODEL_SERVER",
    };

    /// <summary>The one word in an account's id that names the vendor selling it.</summary>
    internal static string AccountStem(this ModelProvider provider) => provider switch
    {
        ModelProvider.Gemini => "gemini",
        ModelProvider.Grok => "grok",
        ModelProvider.OpenCodeGo => "opencode-go",
        ModelProvider.OpenRouter => "openrouter",
        ModelProvider.OllamaCloud => "ollama",
        _ => "model-server",
    };

    /// <summary>
    /// The little mark the app draws beside it.
    /// </summary>
    public static string? Logo(this ModelProvider provider) => provider switch
    {
        ModelProvider.Gemini => "gemini",
        ModelProvider.Grok => "grok",
        ModelProvider.OpenCodeGo => "opencode",
        ModelProvider.OpenRouter => "openrouter",
        ModelProvider.OllamaCloud => "ollama",
        _ => null,
    };

    /// <summary>
    /// The provider an account of the stored <paramref name="kind"/> wears, and null for
    /// one whose kind is not known.
    /// </summary>
    public static ModelProvider? ProviderOfAccount(string kind, string provider)
    {
        // Any stored kind other than the two that Kind returns means an account this app cannot
        // place.
        if (kind is not ("key" or "server"))
        {
            return null;
        }

        return ModelProviders.Of(provider);
    }

    /// <summary>What the head of the keys screen calls the account this provider asks for.</summary>
    public static string KeyTitle(this ModelProvider provider) => provider switch
    {
        ModelProvider.Gemini => "Your Gemini key",
        ModelProvider.Grok => "Your Grok key",
        ModelProvider.OpenCodeGo => "Your OpenCode Go key",
        ModelProvider.OpenRouter => "Your OpenRouter key",
        ModelProvider.OllamaCloud => "Your Ollama key",
        _ => "Your model server's key",
    };

    /// <summary>
    /// These pages are declared above the step arrays because static initializers run in text
    /// order. Moved below them, AbsoluteUri would be read from a null field while the class
    /// initializes.
    /// </summary>
    private static readonly Uri GeminiKeyPage = new("https://aistudio.google.com/api-keys");
    private static readonly Uri GrokKeyPage = new("https://console.x.ai/team/default/api-keys");
    private static readonly Uri OpenCodeGoKeyPage = new("https://opencode.ai/auth");
    private static readonly Uri OpenRouterKeyPage = new("https://openrouter.ai/keys");
    private static readonly Uri OllamaCloudKeyPage = new("https://ollama.com/settings/keys");

    /// <summary>
    /// Where its key is made, and null where it is not one.
    /// </summary>
    public static Uri? KeyPage(this ModelProvider provider) => provider switch
    {
        ModelProvider.Gemini => GeminiKeyPage,
        ModelProvider.Grok => GrokKeyPage,
        ModelProvider.OpenCodeGo => OpenCodeGoKeyPage,
        ModelProvider.OpenRouter => OpenRouterKeyPage,
        ModelProvider.OllamaCloud => OllamaCloudKeyPage,
        _ => null,
    };

    /// <summary>
    /// Each step array reads its page's AbsoluteUri once, when the class initializes.
    /// </summary>
    private static readonly string[] GeminiKeySteps =
    [
        $"Open [Google AI Studio]({GeminiKeyPage.AbsoluteUri})",
        "Create API key, then copy it",
    ];

    private static readonly string[] GrokKeySteps =
    [
        $"Open [API Keys]({GrokKeyPage.AbsoluteUri}) in SpaceXAI Console",
        "Create API key, then copy it",
    ];

    private static readonly string[] OpenCodeGoKeySteps =
    [
        $"Open [Personal API keys]({OpenCodeGoKeyPage.AbsoluteUri}) in OpenCode",
        "Add API key, then copy it",
    ];

    private static readonly string[] OpenRouterKeySteps =
    [
        $"Open [API keys]({OpenRouterKeyPage.AbsoluteUri}) in OpenRouter",
        "Create API Key, then copy it",
    ];

    private static readonly string[] OllamaCloudKeySteps =
    [
        $"Open [API keys]({OllamaCloudKeyPage.AbsoluteUri}) in Ollama",
        "Create a key, then copy it",
    ];

    /// <summary>The numbered steps of the screen that shows the person where their key is made.</summary>
    public static IReadOnlyList<string> KeySteps(this ModelProvider provider) => provider switch
    {
        ModelProvider.Gemini => GeminiKeySteps,
        ModelProvider.Grok => GrokKeySteps,
        ModelProvider.OpenCodeGo => OpenCodeGoKeySteps,
        ModelProvider.OpenRouter => OpenRouterKeySteps,
        ModelProvider.OllamaCloud => OllamaCloudKeySteps,
        _ => Array.Empty<string>(),
    };

    /// <summary>What the head of the models screen calls the account this provider asks for,
    /// and empty where the account is not one the person chooses from a server's list.</summary>
    public static string ModelTitle(this ModelProvider provider) => provider switch
    {
        ModelProvider.OpenCodeGo => "Your OpenCode Go model",
        ModelProvider.OpenRouter => "Your OpenRouter model",
        ModelProvider.OllamaCloud => "Your Ollama model",
        _ => "",
    };

    /// <summary>
    /// Only the three sellers have a models page and list. Sellers, SellsManyMakers, ModelTitle and
    /// ModelSteps name the same three.
    /// </summary>
    private static readonly Uri OpenCodeGoModelsPage = new("https://opencode.ai/docs/console/go/#endpoints");
    private static readonly Uri OpenRouterModelsPage = new("https://openrouter.ai/models");
    private static readonly Uri OllamaCloudModelsPage = new("https://ollama.com/search?c=cloud");

    private static readonly Uri OpenCodeGoModelsList = new("https://opencode.ai/inference/go/v1/models");
    private static readonly Uri OpenRouterModelsList = new("https://openrouter.ai/api/v1/models");
    private static readonly Uri OllamaCloudModelsList = new("https://ollama.com/api/tags");

    /// <summary>The page where a person finds the provider's model names, and null where there is none.</summary>
    public static Uri? ModelsPage(this ModelProvider provider) => provider switch
    {
        ModelProvider.OpenCodeGo => OpenCodeGoModelsPage,
        ModelProvider.OpenRouter => OpenRouterModelsPage,
        ModelProvider.OllamaCloud => OllamaCloudModelsPage,
        _ => null,
    };

    /// <summary>Where the server says which of its models exist, and null where there is no such list.</summary>
    public static Uri? ModelsList(this ModelProvider provider) => provider switch
    {
        ModelProvider.OpenCodeGo => OpenCodeGoModelsList,
        ModelProvider.OpenRouter => OpenRouterModelsList,
        ModelProvider.OllamaCloud => OllamaCloudModelsList,
        _ => null,
    };

    /// <summary>
    /// These read the models pages above, so they must stay below them.
    /// </summary>
    private static readonly string[] OpenCodeGoModelSteps =
    [
        $"Open [Models]({OpenCodeGoModelsPage.AbsoluteUri}) in OpenCode",
        "Copy the name of a model",
    ];

    private static readonly string[] OpenRouterModelSteps =
    [
        $"Open [Models]({OpenRouterModelsPage.AbsoluteUri}) in OpenRouter",
        "Copy the name of a model",
    ];

    private static readonly string[] OllamaCloudModelSteps =
    [
        $"Open [Models]({OllamaCloudModelsPage.AbsoluteUri}) in Ollama",
        "Copy the name of a model",
    ];

    /// <summary>The numbered steps of the screen that shows where a server's model names are found.</summary>
    public static IReadOnlyList<string> ModelSteps(this ModelProvider provider) => provider switch
    {
        ModelProvider.OpenCodeGo => OpenCodeGoModelSteps,
        ModelProvider.OpenRouter => OpenRouterModelSteps,
        ModelProvider.OllamaCloud => OllamaCloudModelSteps,
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// What the person typed, turned into the name the account is asked with.
    /// </summary>
    /// <remarks>
    /// A name that already carries the provider's prefix is kept as it is; any other
    /// gets the prefix put in front.
    /// </remarks>
    public static string? AccountModel(this ModelProvider provider, string? pasted)
    {
        // Both bounds are checked before the regex runs. An empty name and one longer than 120 are
        // refused outright.
        var name = FoundationText.Trim(pasted);
        if (name.Length is > MaximumModelLength or 0 || !ModelNameShape().IsMatch(name))
        {
            return null;
        }

        var prefix = Prefix(provider);
        // A provider with no prefix uses the typed name unchanged.
        if (prefix is null)
        {
            return name;
        }

        var leading = prefix + "/";
        // The match is ordinal and case-sensitive, so a prefix typed in other letter case is not
        // recognized and gets a second prefix in front.
        var attached = name.StartsWith(leading, StringComparison.Ordinal) ? name : leading + name;
        // A paste of just the prefix and slash leaves nothing after it and is refused. Adding the
        // prefix can also push a name that fit past 120, which is refused too.
        return attached.Length > leading.Length && attached.Length <= MaximumModelLength
            ? attached
            : null;
    }

    /// <summary>The id of an agent's account with this provider, numbered past any already taken.</summary>
    public static string AccountId(
        this ModelProvider provider,
        string agent,
        IReadOnlySet<string>? taken = null)
    {
        // For Gemini the stem is "-gemini", 7 characters, so the head may use 31 - 7 - 2 = 22. The
        // 2 spare fit "-2" through "-9" without cutting the head.
        var stem = "-" + provider.AccountStem();
        var head = SanitizeHead(agent, MaximumAccountIdLength - stem.Length - 2);
        var id = head + stem;

        // With no set of taken ids, the unnumbered id is always returned.
        if (taken is null || !taken.Contains(id))
        {
            return id;
        }

        // Numbering starts at 2, so the first clash gives "sales-bot-gemini-2". The loop ends at
        // the first id not in the set.
        for (var index = 2; ; index++)
        {
            var suffix = "-" + index.ToString(CultureInfo.InvariantCulture);
            // The head is reused while it fits and cut only when the number grows. For Gemini at
            // "-10": 22 + 7 + 3 = 32 > 31, so the head is cut to 21.
            var bounded = head.Length + stem.Length + suffix.Length <= MaximumAccountIdLength
                ? head
                : SanitizeHead(head, MaximumAccountIdLength - stem.Length - suffix.Length);

            var candidate = bounded + stem + suffix;
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>The variable an agent's account asks the daemon for the key of.</summary>
    public static string Variable(
        this ModelProvider provider,
        string agent,
        IReadOnlySet<string>? taken = null)
    {
        var stem = provider.VariableStem() + "_";
        // Ten characters are kept free for "_2_API_KEY". For Gemini, "GEMINI_" is 7, so the name
        // part may use 60 - 7 - 10 = 43.
        var shortName = SanitizeMiddle(agent, MaximumVariableNameLength - stem.Length - 10);
        // "sales bot" gives "GEMINI_SALES_BOT_API_KEY". A name with no usable characters gives the
        // bare "GEMINI_API_KEY".
        var name = (shortName.Length == 0 ? stem : $"{stem}{shortName}" + "_") + "API_KEY";

        if (taken is null || !taken.Contains(name))
        {
            return name;
        }

        for (var index = 2; ; index++)
        {
            var suffix = index.ToString(CultureInfo.InvariantCulture) + "_API_KEY";
            var bounded = shortName;
            // This only fires once the number has two digits. For Gemini, 7 + 43 + 1 + 10 = 61 >
            // 60, so the name part is cut to 42.
            if (stem.Length + (bounded.Length == 0 ? 0 : bounded.Length + 1) + suffix.Length > MaximumVariableNameLength)
            {
                // The floor of zero keeps the limit from going negative when the stem and suffix
                // alone fill the length.
                bounded = SanitizeMiddle(
                    shortName,
                    Math.Max(0, MaximumVariableNameLength - stem.Length - suffix.Length - 1));
            }

            // An empty name part is dropped with its separator, giving "GEMINI_2_API_KEY".
            var candidate = (bounded.Length == 0 ? stem : $"{stem}{bounded}" + "_") + suffix;
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// This non-extension form takes its arguments in the other order and only forwards.
    /// </summary>
    public static string? ShownModel(string? model, ModelProvider provider) => provider.ShownModel(model);

    /// <summary>What the person typed back out of what is stored.</summary>
    public static string? ShownModel(this ModelProvider provider, string? model)
    {
        if (string.IsNullOrEmpty(model))
        {
            return null;
        }

        // The server's stored names are stripped of a literal "own/" rather than of Prefix().
        var prefix = provider == ModelProvider.Own ? "own" : provider.Prefix();
        // With no prefix, or a name not starting with "prefix/", the stored name is shown whole.
        return prefix is not null && model.StartsWith($"{prefix}/", StringComparison.Ordinal)
            ? model[(prefix.Length + 1)..]
            : model;
    }

    /// <summary>Whether the account is a model server rather than a key.</summary>
    public static bool IsServer(this ModelAccount account) => account.Provider == ModelProvider.Own;

    /// <summary>What the account list shows for how the account is reached.</summary>
    public static string AccountWords(this ModelAccount account)
        => account.IsServer() ? account.Address ?? "" : "Key";

    /// <summary>What the account list shows for how the account is paid.</summary>
    public static string UsageWords(this ModelAccount account)
        => account.IsServer() ? "Local model" : "Paid per use";

    /// <summary>Whether the daemon refused a model server because it is open.</summary>
    public static bool IsOpenServer(this HubException exception)
        => exception.Kind == HubErrorKind.Refusal && exception.Code == "open";

    /// <summary>What the daemon refused about an account, or null where it did not.</summary>
    public static ModelAccountRefusal? AccountRefusal(this HubException exception)
    {
        // Any contract error that carries a code becomes a refusal. The code itself is not checked
        // here.
        if (exception is { Kind: HubErrorKind.Refusal, Code: { } code })
        {
            return new ModelAccountRefusal(code, null);
        }

        return null;
    }

    /// <summary>What the daemon refused about an account, in the person's own words, or null where it did not.</summary>
    public static string? AccountRefusalWords(this HubException exception)
    {
        if (exception.Kind != HubErrorKind.Refusal)
        {
            return null;
        }

        // The refusal's own wording wins. Where it has none for the code, the daemon's text is
        // shown.
        if (exception.Code is { } code && new ModelAccountRefusal(code, null).Words is { } words)
        {
            return words;
        }

        return exception.HubWords;
    }

    /// <summary>Lower-case letters and digits with dashes between, starting with a letter.</summary>
    private static string SanitizeHead(string raw, int maxLength)
    {
        // A negative limit counts as zero.
        var limit = Math.Max(0, maxLength);
        var builder = new StringBuilder(Math.Min(raw.Length, limit));
        foreach (var character in raw.ToLowerInvariant())
        {
            if (builder.Length >= limit)
            {
                break;
            }

            // Anything not an ASCII letter or digit, accented letters included, becomes a dash.
            // Runs of dashes are kept, so "a  b" gives "a--b".
            builder.Append(char.IsAsciiLetterOrDigit(character) ? character : '-');
        }

        // "Sales Bot!" becomes "sales-bot-" and then "sales-bot".
        while (builder.Length > 0 && builder[^1] == '-')
        {
            builder.Length--;
        }

        // A name starting with a digit or a dash is replaced whole, so "7bot" gives "agent".
        if (builder.Length == 0 || !char.IsAsciiLetter(builder[0]))
        {
            // "agent" is used only when there are at least 5 characters of room.
            return limit < 5 ? "a" : "agent";
        }

        return builder.ToString();
    }

    /// <summary>Upper-case letters and digits with underscores between.</summary>
    private static string SanitizeMiddle(string raw, int maxLength)
    {
        var limit = Math.Max(0, maxLength);
        var builder = new StringBuilder(Math.Min(raw.Length, limit));
        // Unlike the head, there is no letter-first rule here. "-x" gives "_X", and a name of only
        // symbols trims to empty.
        foreach (var character in raw.ToUpperInvariant())
        {
            if (builder.Length >= limit)
            {
                break;
            }

            builder.Append(char.IsAsciiLetterOrDigit(character) ? character : '_');
        }

        while (builder.Length > 0 && builder[^1] == '_')
        {
            builder.Length--;
        }

        return builder.ToString();
    }

    /// <summary>
    /// The allowed characters are letters, digits and . _ : / [ ] -. Spaces are never allowed.
    /// </summary>
    private const string ModelNameChars = @"\A[A-Za-z0-9._:/\[\]-]{1,120}\z";

    /// <summary>One shape every account name has, wherever it was asked for.</summary>
    [GeneratedRegex(ModelNameChars, RegexOptions.CultureInvariant)]
    private static partial Regex ModelNameShape();
}
