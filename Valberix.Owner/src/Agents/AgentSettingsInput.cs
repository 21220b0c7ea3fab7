using System.Text;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

/// <summary>One agent's settable state as the browser sends it — before anything has been checked.</summary>
/// <remarks>
/// Nothing here validates: constructing one is always allowed, so a producer never has to ask
/// whether its request is decent before building it. The decency question is asked in exactly
/// one place, <see cref="IsValid"/>.
/// <para>
/// Model, effort and screen are optional, because a wire request omits the ones it doesn't mean.
/// On this type <see langword="null" /> is reserved for that meaning — "use the agent file's
/// value" — and is never read as a literal that could be written out.
/// </para>
/// </remarks>
public sealed record AgentSettingsInput
{
    [JsonConstructor]
    public AgentSettingsInput(IReadOnlyList<string> can, string? model = null, string? effort = null, ScreenSettingsInput? screen = null)
    {
        Model = model;
        Effort = effort;
        Can = can;
        Screen = screen;
    }

    /// <summary>
    /// Model-first overload for positional callers such as Normalized. JSON binds only the
    /// constructor above.
    /// </summary>
    public AgentSettingsInput(string? model, string? effort, IReadOnlyList<string> can, ScreenSettingsInput? screen = null) : this(can, model, effort, screen) { }

    /// <summary>
    /// Never overrides any serializer-wide ignore setting, so Model and Effort are written even
    /// when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Model { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Effort { get; init; }

    public IReadOnlyList<string> Can { get; init; }

    public ScreenSettingsInput? Screen { get; init; }

    /// <summary>What decides whether a value is an agent <em>capability</em> rather than a model name.</summary>
    /// <remarks>
    /// The order of this list is also the stable order <see cref="Normalized"/> puts capabilities in.
    /// </remarks>
    public static readonly IReadOnlyList<string> Capabilities = ["shell", "web", "browser", "screen"];

    /// <summary>Whether this deserves to be handed on to be written.</summary>
    /// <remarks>
    /// What it means to be decent: every present setting decodes under its own rule, there is no
    /// capability named twice (compared ordinally), and every capability is one this build knows
    /// how to pass through. Empty <c>Can</c> is decent.
    /// </remarks>
    [JsonIgnore]
    public bool IsValid =>
        (Model is null || AgentPatterns.IsModel(Model))
        && (Effort is null || AgentPatterns.IsEffort(Effort))
        && Can.Distinct(StringComparer.Ordinal).Count() == Can.Count && Can.All(c => Capabilities.Contains(c))
        && (Screen?.IsValid ?? true);

    /// <summary>The deterministic form of this request.</summary>
    /// <remarks>
    /// Duplicates collapsed and capabilities sorted into their stable order; every other field is
    /// kept as it is.
    /// </remarks>
    [JsonIgnore]
    public AgentSettingsInput Normalized =>
        new(
            Model,
            Effort,
            [.. Capabilities.Where(c => Can.Contains(c))],
            Screen);

    /// <summary>Whether this is a valid wish for anything other than <paramref name="saved"/>.</summary>
    /// <remarks>
    /// Capabilities are compared as <see cref="Normalized"/> against the normalized saved request,
    /// so any way of reordering or duplicating a capability list leaves it answering the same.
    /// A screen setting that is not given never counts as a difference.
    /// </remarks>
    public bool Differs(AgentSettingsInput saved) =>
        Model != saved.Model
        || Effort != saved.Effort
        || !Normalized.Can.SequenceEqual(saved.Normalized.Can)
        || (Screen is not null && !Equals(Screen, saved.Screen));

    /// <summary>What writing this request would change, as a request that is valid on its own terms.</summary>
    /// <remarks>
    /// This is <see cref="Normalized"/> when the screen setting is the one that differs from
    /// <paramref name="saved"/>, and the same request with <see cref="Screen"/> removed when it
    /// doesn't.
    /// </remarks>
    public AgentSettingsInput Changes(AgentSettingsInput saved)
    {
        // Normalized builds a new record on every read, so it is taken once. It also drops names
        // outside Capabilities: [web, shell, web, x] becomes [shell, web].
        AgentSettingsInput normalized = Normalized;

        // A screen that is absent or equal to the saved one is left out, so writing the result
        // leaves the saved screen alone.
        ScreenSettingsInput? screen = normalized.Screen is null || Equals(normalized.Screen, saved.Screen)
            ? null
            : normalized.Screen;

        return normalized with { Screen = screen };
    }

    /// <summary>
    /// Replaces the generated equality, which would compare Can by list reference. Can is compared
    /// as given here, not in its Normalized form.
    /// </summary>
    public bool Equals(AgentSettingsInput? other) =>
        other is not null
        && Model == other.Model
        && Effort == other.Effort
        && AgentPatterns.SequenceEquals(Can, other.Can)
        && Equals(Screen, other.Screen);

    /// <summary>
    /// Must agree with Equals, because hashing the list reference would give equal requests
    /// different hashes.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Model, Effort, AgentPatterns.SequenceHash(Can), Screen);

    /// <summary>
    /// Hand-written because the generated printout would list every public instance property,
    /// Normalized included, and printing Normalized prints its own Normalized without end. IsValid
    /// is added so a logged request shows whether it passed.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Model = ").Append(Model);
        builder.Append(", Effort = ").Append(Effort);
        builder.Append(", Can = ").Append(Can);
        builder.Append(", Screen = ").Append(Screen);
        builder.Append(", IsValid = ").Append(IsValid);
        return true;
    }
}
