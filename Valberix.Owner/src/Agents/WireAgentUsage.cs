using System.Text.Json;
using System.Text.Json.Serialization;

using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>
/// The <c>agents</c>-map shape on the <c>owner.state.v1</c> wire: the
/// parsers' native
/// <see cref="TokenUsage"/>/<see cref="AccountLimits"/>/<see cref="ScreenUsage"/>
/// payloads, plus the parser's <c>previous</c> rate-limit snapshot under its
/// own key as the verbatim JSON object.
/// </summary>
/// <remarks>
/// <para>
/// <c>RawPrevious</c> is carried opaquely rather than as a typed
/// <c>PreviousUsage?</c>, and the Owner deserializes it leniently into its
/// own mirror type.
/// </para>
/// <para>
/// Decode wire policy: skip unknown keys (no <c>[JsonExtensionData]</c>);
/// tolerate missing optional fields.
/// </para>
/// </remarks>
/// <param name="Tokens">Lifetime token usage.</param>
/// <param name="Limits">The agent's last known account limits.</param>
/// <param name="Screen">The agent's screen health snapshot.</param>
/// <param name="RawPrevious">The parser's raw <c>previous</c> object,
/// verbatim; <c>null</c> when the wire value was absent.</param>
internal sealed record WireAgentUsage
{
    /// <summary>
    /// Parameter names match the property names so the serializer can bind them, and every default
    /// is null so any key may be missing.
    /// </summary>
    public WireAgentUsage(
        TokenUsage? Tokens = null,
        AccountLimits? Limits = null,
        ScreenUsage? Screen = null,
        JsonElement? RawPrevious = null)
    {
        this.Tokens = Tokens;
        this.Limits = Limits;
        this.Screen = Screen;
        this.RawPrevious = RawPrevious;
    }

    /// <summary>
    /// Lifetime token usage.
    /// </summary>
    public TokenUsage? Tokens { get; init; }

    /// <summary>
    /// Account limits.
    /// </summary>
    public AccountLimits? Limits { get; init; }

    /// <summary>
    /// Screen diagnostics.
    /// </summary>
    public ScreenUsage? Screen { get; init; }

    /// <summary>
    /// The raw previous object, verbatim.
    /// </summary>
    [JsonPropertyName("previous")]
    public JsonElement? RawPrevious { get; init; }

    /// <summary>Build an <see cref="AgentUsage"/>, leniently deserializing
    /// <see cref="RawPrevious"/> into the Owner's mirror <see cref="PreviousUsage"/>,
    /// which stays <c>null</c> when absent, unparseable or invalid.</summary>
    public AgentUsage ToAgentUsage()
    {
        PreviousUsage? previous = null;
        // A present value can still hold a JSON null or an undefined element; both count as
        // absent, so no parse is attempted.
        if (RawPrevious is { } raw &&
            raw.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            try
            {
                // Parsing goes through the source-generated context, so its strict number
                // handling, required constructor parameters and nullable annotations apply to the
                // snapshot as well.
                var parsed = JsonSerializer.Deserialize(raw, UsageJson.Default.PreviousUsage);
                // Only a snapshot that parsed to non-null and reports itself valid is kept;
                // anything else leaves previous null.
                if (parsed?.IsValid == true)
                {
                    previous = parsed;
                }
            }
            catch (JsonException)
            {
                // A malformed snapshot degrades to no previous data instead of failing the whole
                // usage record; exceptions other than JsonException still propagate.
                previous = null;
            }
        }
        // Tokens, Limits and Screen pass through as decoded, without any validity check.
        return new AgentUsage(Tokens, Limits, Screen, previous);
    }

    /// <summary>
    /// Deconstruct into the four payloads.
    /// </summary>
    public void Deconstruct(
        out TokenUsage? Tokens,
        out AccountLimits? Limits,
        out ScreenUsage? Screen,
        out JsonElement? RawPrevious)
    {
        Tokens = this.Tokens;
        Limits = this.Limits;
        Screen = this.Screen;
        RawPrevious = this.RawPrevious;
    }
}

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(WireOwnerStateSnapshot))]
[JsonSerializable(typeof(WireOwnerAgentState))]
[JsonSerializable(typeof(WireAgentUsage))]
[JsonSerializable(typeof(TokenUsage))]
[JsonSerializable(typeof(AccountLimits))]
[JsonSerializable(typeof(UsageWindow))]
[JsonSerializable(typeof(ScreenUsage))]
[JsonSerializable(typeof(PreviousUsage))]
[JsonSerializable(typeof(RuntimeLimit))]
[JsonSerializable(typeof(AgentModelAccount))]
[JsonSerializable(typeof(AccountProblem))]
[JsonSerializable(typeof(AccountShares))]
[JsonSerializable(typeof(AccountShare))]
[JsonSerializable(typeof(AccountShareWindow))]
internal sealed partial class UsageJson : JsonSerializerContext
{
}
