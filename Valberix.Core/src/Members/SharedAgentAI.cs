using System.Collections.Generic;

namespace Valberix.Core.Members;

/// <summary>
/// What is actually behind an agent — the maker of its model and the
/// route it is reached through.
/// An entry with no <c>ai</c> member gives nothing; one whose <c>ai</c>
/// member is not an object, or names a maker or route that isn't known,
/// gives <see cref="Unknown" />.
/// </summary>
public sealed record SharedAgentAI
{
    /// <summary>
    /// Makers accepted with no route. "own" and "none" are valid only here, never paired with a
    /// route.
    /// </summary>
    private static readonly HashSet<string> Alone = new()
    {
        "own", "anthropic", "openai", "xai", "google", "none",
    };

    /// <summary>
    /// Makers accepted only when paired with a route from Routes.
    /// </summary>
    private static readonly HashSet<string> Makers = new()
    {
        "anthropic", "openai", "google", "xai", "deepseek", "meta", "mistral", "qwen",
    };

    private static readonly HashSet<string> Routes = new()
    {
        "openrouter", "ollama-cloud", "opencode-go",
    };

    /// <summary>
    /// What to say when the truth can't be known from here.
    /// </summary>
    public static readonly SharedAgentAI Unknown = new("none", null);

    public string? Maker { get; init; }
    public string? Via { get; init; }

    public SharedAgentAI(string? Maker, string? Via)
    {
        this.Maker = Maker;
        this.Via = Via;
    }

    public void Deconstruct(out string? Maker, out string? Via)
    {
        Maker = this.Maker;
        Via = this.Via;
    }

    /// <summary>
    /// Null only when "ai" is absent. "ai": null or any other non-object gives Unknown.
    /// </summary>
    public static SharedAgentAI? Of(SharedLinkMessage entry)
    {
        if (!entry.Has("ai"))
        {
            return null;
        }

        var ai = entry.Object("ai");
        if (ai == null)
        {
            return Unknown;
        }

        // Once "via" is present, an unknown route, or one that isn't a string, gives Unknown and
        // never falls back to the maker-alone form.
        if (ai.Has("via"))
        {
            var host = ai.Text("via");
            if (host == null || !Routes.Contains(host))
            {
                return Unknown;
            }

            // A route with a maker written as null names the route alone.
            if (ai.IsNull("maker"))
            {
                return new SharedAgentAI(null, host);
            }

            // An absent maker is not the same as null here: it gives Unknown.
            var maker = ai.Text("maker");
            return maker != null && Makers.Contains(maker) ? new SharedAgentAI(maker, host) : Unknown;
        }

        // {"maker":"meta"} gives Unknown, yet {"maker":"meta","via":"openrouter"} is kept.
        var alone = ai.Text("maker");
        return alone != null && Alone.Contains(alone) ? new SharedAgentAI(alone, null) : Unknown;
    }
}
