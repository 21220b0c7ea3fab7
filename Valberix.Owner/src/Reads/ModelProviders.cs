namespace Valberix.Owner.Reads;

/// <summary>
/// Of and Raw are inverses for the six names listed, so Raw(Of("xai")) is "xai". Any other stored
/// name makes Of return null, never a provider.
/// </summary>
public static class ModelProviders
{
    /// <summary>A tenant that predates model accounts has none of these rows at all.</summary>
    public const string Feature = "model_accounts";

    /// <summary>The provider a stored row names — <c>null</c> for one this client does not run.</summary>
    public static ModelProvider? Of(string raw) => raw switch
    {
        "google" => ModelProvider.Gemini,
        "xai" => ModelProvider.Grok,
        "opencode-go" => ModelProvider.OpenCodeGo,
        "openrouter" => ModelProvider.OpenRouter,
        "ollama-cloud" => ModelProvider.OllamaCloud,
        "own" => ModelProvider.Own,
        _ => null,
    };

    /// <summary>The name a stored row and the sign-in request carry.</summary>
    public static string Raw(this ModelProvider provider) => provider switch
    {
        ModelProvider.Gemini => "google",
        ModelProvider.Grok => "xai",
        ModelProvider.OpenCodeGo => "opencode-go",
        ModelProvider.OpenRouter => "openrouter",
        ModelProvider.OllamaCloud => "ollama-cloud",
        _ => "own",
    };

    /// <summary>Short, title-cased name that the status line shows after the agent name.</summary>
    public static string Label(this ModelProvider provider) => provider switch
    {
        ModelProvider.Gemini => "Gemini",
        ModelProvider.Grok => "Grok",
        ModelProvider.OpenCodeGo => "OpenCode Go",
        ModelProvider.OpenRouter => "OpenRouter",
        ModelProvider.OllamaCloud => "Ollama Cloud",
        _ => "Model server",
    };

    /// <summary>
    /// Own, and any member not listed, has no key site here and gets an empty string.
    /// </summary>
    public static string KeySite(this ModelProvider provider) => provider switch
    {
        ModelProvider.Gemini => "https://generativelanguage.googleapis.com",
        ModelProvider.Grok => "https://api.x.ai",
        ModelProvider.OpenCodeGo => "https://opencode.ai",
        ModelProvider.OpenRouter => "https://openrouter.ai",
        ModelProvider.OllamaCloud => "https://ollama.com",
        _ => "",
    };

    /// <summary>
    /// Only Grok runs under the "grok" program; every other provider, Own included, runs under
    /// "opencode".
    /// </summary>
    public static string Runtime(this ModelProvider provider) => provider == ModelProvider.Grok ? "grok" : "opencode";

    /// <summary>
    /// This is true exactly for the two names Runtime can return; claude and codex are not account
    /// programs.
    /// </summary>
    public static bool IsAccountProgram(string runtime) => runtime is "opencode" or "grok";
}
