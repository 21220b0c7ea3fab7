using System.Text.Json;
using Valberix.Core;

namespace Valberix.Owner.Reads;

/// <summary>The computer's status as its agent reported it. Security and Os ride along whole;
/// the rest are what this reading understood.</summary>
public sealed record MachineStatus(
    string Agent,
    string Machine,
    string Role,
    MachineUpdate Update,
    JsonElement Security,
    MachineRuntime Runtime,
    JsonElement Os,
    string? Address = null,
    string? Revision = null,
    MachineCheck? Check = null,
    double? ReportedAt = null,
    bool? Stale = null,
    IReadOnlyList<string>? Features = null,
    bool? SettingsPending = null,
    MachineVerification? Verify = null,
    MachineLogin? Login = null,
    JsonElement? Runtimes = null,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? SignInShared = null,
    bool? ReleaseRefused = null,
    JsonElement? Access = null,
    JsonElement? Needs = null,
    JsonElement? Models = null,
    JsonElement? ScreenModels = null,
    JsonElement? Settings = null,
    JsonElement? Use = null)
{
    /// <summary>Five seconds of slow clocks; a report older than ten minutes is no longer current.</summary>
    public bool IsCurrent(double time) => Stale != true && ReportedAt is { } at && time - at >= -5 && time - at < 600;
    /// <summary>
    /// This is an exact, case-sensitive match on the reported state.
    /// </summary>
    public bool IsBehind => Update.State == "behind";
    public bool RefusedRelease => ReleaseRefused == true;

    /// <summary>
    /// Managers and workers always update through the hub, a lead only when leads is set, and any
    /// other role never.
    /// </summary>
    public bool UpdatesThroughHub(bool leads) => Role is "manager" or "worker" || (Role == "lead" && leads);

    /// <summary>The runtimes the agent read, by name — empty against a status whose agent had no
    /// real reading to offer, so nothing downstream draws from what it was guessing at.</summary>
    public IReadOnlyList<string> RuntimeNames => Runtimes is not { ValueKind: JsonValueKind.Object } read
        ? []
        : [.. read.EnumerateObject().Where(entry => ReadsAsRuntime(entry.Value)).Select(entry => entry.Name)];

    /// <summary>
    /// An entry counts only as an object whose name and version are absent, null or strings, and
    /// whose signed_in is absent, null or a boolean. Any other shape is skipped, so SignedIn falls
    /// back to the bare Runtime line.
    /// </summary>
    private static bool ReadsAsRuntime(JsonElement entry) => entry.ValueKind == JsonValueKind.Object
        && (entry.TryGetProperty("name", out var name) ? name.ValueKind is JsonValueKind.Null or JsonValueKind.String : true)
        && (entry.TryGetProperty("version", out var version) ? version.ValueKind is JsonValueKind.Null or JsonValueKind.String : true)
        && (entry.TryGetProperty("signed_in", out var signed) ? signed.ValueKind is JsonValueKind.Null or JsonValueKind.True or JsonValueKind.False : true);

    /// <summary>The runtime's own whoami — true, false, or unknown once a member's own word is
    /// missing or reads like none this tool has ever written.</summary>
    public bool? SignedIn(string provider) => Runtimes is { } read
        && read.ValueKind == JsonValueKind.Object
        && read.TryGetProperty(provider, out var entry)
        && ReadsAsRuntime(entry)
            ? entry.TryGetProperty("signed_in", out var signed) && signed.ValueKind != JsonValueKind.Null ? signed.ValueKind == JsonValueKind.True : null
            : Runtime.Name == provider ? Runtime.SignedIn : null;

    /// <summary>
    /// The Runtime line's own name wins when it can sign in. Otherwise the first read runtime that
    /// can is used, and null when none can.
    /// </summary>
    public string? SignInRuntime => Runtime.Name is { } name && MachineLogin.CanSignIn(name) ? name : RuntimeNames.FirstOrDefault(MachineLogin.CanSignIn);
    /// <summary>
    /// A login recorded for a different runtime gives null.
    /// </summary>
    public MachineLogin? LoginOf(string provider) => Login is { } state && state.Runtime == provider ? state : null;
    public MachineLogin? OwnLogin => SignInRuntime is { } runtime ? LoginOf(runtime) : null;
    /// <summary>
    /// Only an explicit false counts; an unknown reading is not signed out.
    /// </summary>
    public bool SignedOut(string provider) => SignedIn(provider) == false;
    /// <summary>The runtime that will start is the one to sign in to — its own record, or the bare
    /// line of a status this machine's agent predates.</summary>
    public bool NeedsSignIn => SignInRuntime is { } runtime && SignedOut(runtime);
    /// <summary>Waits while a sign-in is needed or the runtime's own login is still open.</summary>
    public bool WaitsForSignIn => NeedsSignIn || OwnLogin?.IsOpen == true;
}
