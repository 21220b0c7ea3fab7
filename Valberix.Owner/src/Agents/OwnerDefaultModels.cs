using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Valberix.Core;

namespace Valberix.Owner.Agents;

// The owner's agent-default model controls, the read side of the hub's
// settings page (GET /ui/settings, the `default_models` feature):
// `defaults[runtime]` carries the saved {"model"?, "effort"?} combination or
// null when nothing is saved; `models[runtime]` is the per-runtime option
// list, server order preserved verbatim.

/// <summary>
/// One runtime's current default combination: the model and effort
/// way-names. Null fields mean "not chosen"; an unset combination is one
/// value (`IsEmpty`).
/// </summary>
public sealed partial record ModelDefaultSetting(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string? Model = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string? Effort = null)
{
    /// <summary>True when neither the model nor the effort is set.</summary>
    [JsonIgnore]
    public bool IsEmpty => Model is null && Effort is null;

    /// <summary>True when every present key has the recorded key
    /// shape.</summary>
    [JsonIgnore]
    public bool IsValid =>
        (Model is null || ModelKeyShape().IsMatch(Model)) &&
        (Effort is null || EffortKeyShape().IsMatch(Effort));

    // The key shape of the two keys: the model way-name (letters, digits and
    // . _ : / [ ] -, up to 120) and the effort way-name (lowercase letters,
    // up to 20). Compiled once (source-generated, zero per-call cost).
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[A-Za-z0-9._:/\[\]-]{1,120}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ModelKeyShape();

    /// <summary>
    /// The \A and \z anchors reject a trailing newline that $ would let through. The {1,...}
    /// minimum makes an empty string invalid in both shapes, so only null counts as "not chosen"
    /// for IsEmpty, and "" is a bad key rather than an unset one. Effort is lowercase ASCII letters
    /// only: "high" passes, while "High" and "x-high" fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[a-z]{1,20}\z", RegexOptions.CultureInvariant)]
    private static partial Regex EffortKeyShape();
}

/// <summary>
/// One option a runtime's model list offers, in the server's order: the
/// model key plus its display name, whether the server marked it the
/// runtime's default, the effort keys it accepts and the option's own
/// effort recommendation (null when it names none).
/// </summary>
public sealed record DefaultModelOption(
    string Model,
    string DisplayName,
    bool Default,
    IReadOnlyList<string> Efforts,
    string? DefaultEffort = null)
{
    /// <summary>The option's id: its model key.</summary>
    [JsonIgnore]
    public string Id => Model;
}

/// <summary>
/// One runtime's slice of the advertised model list.
/// </summary>
/// <param name="Runtime">The runtime slug.</param>
/// <param name="Ok">The runtime's read was healthy.</param>
/// <param name="ReadAt">When the read happened (seconds).</param>
/// <param name="Source">Where the numbers came from.</param>
/// <param name="OtherNames">The runtime also accepts other model
/// names, not only the advertised ones.</param>
/// <param name="Options">The advertised options, server order.</param>
/// <param name="Error">The runtime's failure category when not ok.</param>
public sealed record ProviderModelList(
    string Runtime,
    bool Ok,
    double ReadAt,
    string Source,
    bool OtherNames,
    IReadOnlyList<DefaultModelOption> Options,
    string? Error = null)
{
    /// <summary>True when this is a healthy runtime and the asked
    /// one.</summary>
    public bool IsFor(string? runtime) => Ok && runtime is not null && Runtime == runtime;

    /// <summary>True when the runtime offers this exact model key, or
    /// accepts other names and the name belongs to the claude family
    /// (a "claude-" prefixed name).</summary>
    public bool Offers(string model) =>
        Options.Any(o => o?.Model == model) ||
        (OtherNames && Runtime == "claude" && model.StartsWith("claude-", StringComparison.Ordinal));
}

/// <summary>
/// The serializable shape of one runtime's default model combination.
/// </summary>
public sealed record RuntimeDefaultModelFact(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    ModelDefaultSetting? DefaultModel);

/// <summary>
/// The agent-default model map (<c>GET /ui/settings</c>).
/// </summary>
/// <param name="Db">The owner's database name.</param>
/// <param name="Defaults">The saved combination per runtime (null entries =
/// nothing).</param>
/// <param name="Models">The advertised options per runtime, in the
/// server's order.</param>
[JsonConverter(typeof(DefaultModelsPageJsonConverter))]
public sealed record DefaultModelsPage(
    string Db,
    IReadOnlyDictionary<string, ModelDefaultSetting?> Defaults,
    IReadOnlyDictionary<string, IReadOnlyList<DefaultModelOption>> Models)
{
    /// <summary>The feature's wire id.</summary>
    public const string Feature = "default_models";

    /// <summary>The settings page's feature id.</summary>
    public const string SettingsFeature = "settings";

    /// <summary>The runtimes with offered models merged with every runtime
    /// that has a default, in the canonical runtime order, ties ordered
    /// ordinally.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> Runtimes =>
        Models.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key)
            .Union(Defaults.Keys, StringComparer.Ordinal)
            .OrderBy(DefaultModels.Order).ThenBy(r => r, StringComparer.Ordinal)
            .ToList();

    /// <summary>The efforts a runtime/model pair offers; a runtime without
    /// a model list counts as offering no options.</summary>
    public IReadOnlyList<string> Efforts(string runtime, string model) =>
        DefaultModels.Efforts(
            Models.TryGetValue(runtime, out var options) ? options : Array.Empty<DefaultModelOption>(),
            model);

    /// <summary>The settings belong to the database of their generation;
    /// null when the page's database is the one in force.</summary>
    public string? Problem(string? database) =>
        Db != database
            ? "the settings are of another generation"
            : null;

    /// <summary>Rejects defaults of another database.</summary>
    public void Validate(string? database)
    {
        // The comparison is ordinal and case-sensitive, so "main" and "Main" are different
        // generations. A null database never equals a set Db, so a caller with no database in
        // force always gets a problem rather than a silent pass.
        var why = Problem(database);
        // Only a non-null reason throws, and it is reported as an invalid hub response for the
        // endpoint, not as a local error. This check covers the generation alone; the key shapes
        // of the saved combinations are not checked here, so callers that need them must ask
        // IsValid on each setting separately.
        if (why is not null)
            throw HubException.InvalidResponse("GET /ui/settings", why);
    }
}

/// <summary>
/// The per-runtime default combinations to save.
/// </summary>
public sealed record DefaultModelsSaveAsk(
    IReadOnlyDictionary<string, RuntimeDefaultModelFact> RuntimeFacts);
